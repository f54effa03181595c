using System;
using System.IO;
using Xunit;

namespace ObvoRia.Tests
{
    public class SelfTestTests
    {
        // The program's own self-test: storage, config, sessions, sign-in flows, downloads,
        // membership, launcher update, live and admin against FakeSupabase.
        [Fact]
        public void SelfTestPasses()
        {
            string dir = Path.Combine(Path.GetTempPath(), "jalnetix-selftest-" + Guid.NewGuid().ToString("N"));
            int rc = SelfTest.Run(dir);
            string results = Path.Combine(dir, "test-results.txt");
            Assert.True(rc == 0, File.Exists(results) ? File.ReadAllText(results) : "no test-results.txt");
        }
    }
}
