using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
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
            return Path.Combine(Path.GetTempPath(), "jalnetix-" + name + "-" + Guid.NewGuid().ToString("N"));
        }

        static string ConfigFile { get { return OnlineConfig.DefaultPath(AppDomain.CurrentDomain.BaseDirectory); } }

        static void WriteConfig(Dictionary<string, object> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, Storage.Json.Serialize(values), new UTF8Encoding(false));
        }

        // The program's own self-test: storage, config, sessions, sign-in flows, downloads,
        // membership, launcher update, live and admin against FakeSupabase.
        [Fact]
        public void SelfTestModeExitsZero()
        {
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
            File.Delete(ConfigFile);
            string missing = Temp("missing") + ".txt";
            Assert.Equal(1, Program.Main(new[] { "--check-online", missing }));
            Assert.Contains("FAIL: ยังไม่มี Config/online.json", File.ReadAllText(missing));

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

        // --check-online against an account server whose auth settings answer {} and whose table
        // reads answer an empty row list, as row policies that hide every row do; the read of the
        // path named by cut has its connection dropped instead. Returns the exit code and the output.
        static int CheckAgainstRowPolicyServer(string cut, out string text)
        {
            var tcp = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (var client = tcp.AcceptTcpClient())
                        {
                            var net = client.GetStream();
                            var reader = new StreamReader(net, Encoding.ASCII);
                            string path = reader.ReadLine().Split(' ')[1].Split('?')[0];
                            while (reader.ReadLine() != "") { }
                            if (path == cut) continue;
                            string body = path.StartsWith("/auth/") ? "{}" : "[]";
                            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: "
                                + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                            net.Write(reply, 0, reply.Length);
                        }
                }
                catch (Exception) { }   // the listener stopped
            }) { IsBackground = true }.Start();
            WriteConfig(new Dictionary<string, object> {
                { "SupabaseUrl", "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port }, { "PublishableKey", "sb_publishable_testkey" } });
            try
            {
                string outFile = Temp("rowpolicy") + ".txt";
                int rc = Program.Main(new[] { "--check-online", outFile });
                text = File.ReadAllText(outFile);
                return rc;
            }
            finally { File.Delete(ConfigFile); tcp.Stop(); }
        }

        // An empty row list is a read that row policies blocked, not one that leaked rows.
        [Fact]
        public void CheckOnlinePassesWhenRowPoliciesHideEveryRow()
        {
            string text;
            Assert.True(CheckAgainstRowPolicyServer(null, out text) == 0, text);
            Assert.Contains("PASS: มีตาราง profiles และผู้ที่ไม่ได้ล็อกอินอ่านไม่ได้", text);
            Assert.Contains("PASS: มีตารางระบบดาวน์โหลด และผู้ที่ไม่ได้ล็อกอินอ่านไม่ได้", text);
        }

        // A profiles read that never reached the server proves nothing about its row policies.
        [Fact]
        public void CheckOnlineFailsWhenTheProfilesReadIsCut()
        {
            string text;
            Assert.True(CheckAgainstRowPolicyServer("/rest/v1/profiles", out text) == 1, text);
            Assert.True(text.Contains("(network)"), text);
            Assert.DoesNotContain("PASS: มีตาราง profiles", text);
        }
    }
}
