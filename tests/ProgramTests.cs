/*
 * Runs the program's headless command-line modes through Program.Main and checks their exit codes
 * and the report files they write. Each report goes to a fresh temp path from Temp. The online
 * checks read the config at OnlineConfig.DefaultPath; the tests create it with WriteConfig and
 * delete it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace ObvoRia.Tests
{
    // The headless modes of JalneTix.exe, through Program.Main as the program starts them. They
    // share Config/online.json beside the running assembly, so they stay in one class and run one
    // after another.
    public class ProgramTests
    {
        static string Temp(string name)
        {
            // The random GUID in "N" form keeps repeated runs from reusing a file, giving names
            // like jalnetix-online- followed by 32 hex digits.
            return Path.Combine(Path.GetTempPath(), "jalnetix-" + name + "-" + Guid.NewGuid().ToString("N"));
        }

        static string ConfigFile { get { return OnlineConfig.DefaultPath(AppDomain.CurrentDomain.BaseDirectory); } }

        static void WriteConfig(Dictionary<string, object> values)
        {
            // The config folder is created first in case the build output lacks it. The JSON is
            // written as UTF-8 without a byte-order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, Storage.Json.Serialize(values), new UTF8Encoding(false));
        }

        // The program's own self-test: storage, config, sessions, sign-in flows, downloads,
        // membership, launcher update, live and admin against FakeSupabase.
        [Fact]
        public void SelfTestModeExitsZero()
        {
            // test-results.txt is expected in the directory passed after --self-test. Its contents
            // become the assertion message, so a failing run shows the program's own report.
            string dir = Temp("selftest");
            int rc = Program.Main(new[] { "--self-test", dir });
            string results = Path.Combine(dir, "test-results.txt");
            Assert.True(rc == 0, File.Exists(results) ? File.ReadAllText(results) : "no test-results.txt");
        }

        [Fact]
        public void CheckOnlinePassesAgainstTheServer()
        {
            string outFile = Temp("online") + ".txt";
            using (var server = new FakeSupabase())
            {
                // The auth and download addresses both point at the FakeSupabase instance, so both
                // PASS lines can appear without reaching any outside server.
                WriteConfig(new Dictionary<string, object> {
                    { "SupabaseUrl", server.Url }, { "PublishableKey", "sb_publishable_testkey" }, { "DownloadUrl", server.Url } });
                try
                {
                    int rc = Program.Main(new[] { "--check-online", outFile });
                    string text = File.ReadAllText(outFile);
                    Assert.True(rc == 0, text);
                    Assert.Contains("PASS: เชื่อมต่อ Supabase Auth ได้", text);
                    Assert.Contains("PASS: เซิร์ฟเวอร์ดาวน์โหลดตอบกลับ", text);
                    Assert.DoesNotContain("FAIL", text);
                }
                finally { File.Delete(ConfigFile); }
            }
        }

        [Fact]
        public void CheckOnlineFailsWithoutAUsableConfig()
        {
            // The file is deleted first so the missing-config case is hit even if an earlier run
            // left it behind. File.Delete does nothing when the file is absent.
            File.Delete(ConfigFile);
            string missing = Temp("missing") + ".txt";
            Assert.Equal(1, Program.Main(new[] { "--check-online", missing }));
            Assert.Contains("FAIL: ยังไม่มี Config/online.json", File.ReadAllText(missing));

            // A config still holding the sample values must also exit with 1 and must write a
            // different FAIL message from the missing-file case.
            WriteConfig(new Dictionary<string, object> {
                { "SupabaseUrl", "https://YOUR-PROJECT.supabase.co" }, { "PublishableKey", "YOUR_PUBLISHABLE_KEY" } });
            try
            {
                string placeholder = Temp("placeholder") + ".txt";
                Assert.Equal(1, Program.Main(new[] { "--check-online", placeholder }));
                Assert.Contains("FAIL: Config/online.json ยังเป็นค่าตัวอย่าง", File.ReadAllText(placeholder));
            }
            finally { File.Delete(ConfigFile); }
        }
    }
}
