// Stand-in for the hosts this program talks to: the account server (a Supabase project) and the
// download Worker cannot be had here, so this console host serves the project's own FakeSupabase
// on loopback in their place.
//
//   mono FakeServer.exe <program folder>
//
// It writes <program folder>/Config/online.json pointing JalneTix.exe at itself, prints the
// address and serves until its standard input closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ObvoRia.Stubs
{
    public static class FakeServer
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: FakeServer <program folder>");
                return 2;
            }
            using (var server = new FakeSupabase())
            {
                string config = OnlineConfig.DefaultPath(args[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(config));
                File.WriteAllText(config, Storage.Json.Serialize(new Dictionary<string, object> {
                    { "SupabaseUrl", server.Url }, { "PublishableKey", "sb_publishable_testkey" }, { "DownloadUrl", server.Url } }),
                    new UTF8Encoding(false));
                Console.WriteLine(server.Url);
                Console.Out.Flush();
                Console.In.ReadToEnd();
            }
            return 0;
        }
    }
}
