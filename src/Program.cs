using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace ObvoRia
{
public static class Program
{
    // Runs the compiled build against a real account, end to end. "PASS"/"FAIL"
    // lines in the output file are what a check asserts on.
    static int CheckOnline(string outFile)
    {
        // The first line records the version and the local time of the run.
        var lines = new System.Collections.Generic.List<string> {
            "ObvoRia Store 1.5.0 — check-online " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
        // The exit code is 0 only while no check has set it; any FAIL or WARN turns it to 1.
        int rc = 0;
        try
        {
            var svc = CreateLoginService();
            lines.Add("INFO: config = " + svc.Config.FilePath);
            if (!svc.Config.Exists) { lines.Add("FAIL: ยังไม่มี Config/online.json"); rc = 1; }
            else if (!svc.Config.Usable) { lines.Add("FAIL: " + svc.Config.Problem); rc = 1; }
            else
            {
                lines.Add("INFO: ตั้งค่าเซิร์ฟเวอร์บัญชีแล้ว");
                lines.AddRange(svc.Diagnose());
                if (svc.Config.DownloadProblem != null)
                {
                    // A URL that does not parse is a FAILURE, not an unset library:
                    // otherwise the launcher would say "not configured" and hide the
                    // very typo that broke downloads.
                    lines.Add("FAIL: " + svc.Config.DownloadProblem);
                    rc = 1;
                }
                else if (!svc.Config.DownloadsUsable) lines.Add("INFO: ยังไม่ได้ตั้งค่าเซิร์ฟเวอร์ดาวน์โหลด (DownloadUrl) — หน้า ดาวน์โหลด ใช้ได้เฉพาะเกมในเครื่อง");
                else
                {
                    // /health reports the download server's setup as JSON.
                    var dls = new DownloadService(svc, AppDomain.CurrentDomain.BaseDirectory);
                    // A null reply becomes empty text so the checks below fail instead of
                    // throwing. All three flags must appear exactly as written, with no space
                    // after the colon.
                    string health = dls.Health() ?? "";
                    if (health.Contains("\"ok\":true") && health.Contains("\"storage\":true") && health.Contains("\"auth\":true"))
                        lines.Add("PASS: เซิร์ฟเวอร์ดาวน์โหลดตอบกลับ และผูกที่เก็บไฟล์กับระบบบัญชีแล้ว");
                    else { lines.Add("FAIL: เซิร์ฟเวอร์ดาวน์โหลดยังตั้งค่าไม่ครบ (ที่เก็บไฟล์หรือการเชื่อมระบบบัญชี)"); rc = 1; }
                    // The PROGRAM's own update channel.
                    var lu = LauncherUpdater.FromConfig(svc.Config);
                    lines.Add("INFO: โปรแกรมเวอร์ชัน 1.5.0" + (lu.KeyReady ? " • มีกุญแจตรวจอัปเดตในตัว" : " • รุ่นนี้ยังไม่มีกุญแจตรวจอัปเดต"));
                    // When no update channel is available, the update check is skipped without a
                    // line.
                    if (lu.Available)
                    {
                        try
                        {
                            var rel = lu.Latest();
                            // A null release means nothing is published yet, which is reported as
                            // INFO, not a failure.
                            lines.Add(rel == null ? "INFO: ยังไม่มีเวอร์ชันโปรแกรมบนเซิร์ฟเวอร์"
                                : "PASS: เวอร์ชันโปรแกรมล่าสุดบนเซิร์ฟเวอร์ " + rel.Version + " (ลายเซ็นถูกต้อง)" + (LauncherUpdater.IsNewer(rel, AppInfo.Version) ? " • มีอัปเดต" : ""));
                        }
                        catch (AuthException e3) { lines.Add("FAIL: ตรวจอัปเดตโปรแกรม: " + e3.Message); rc = 1; }
                    }
                }
                // Log the failing checks and carry on — ending the process here
                // would leave the output file unwritten.
                if (lines.Any(l => l.StartsWith("WARN"))) rc = 1;
            }
        }
        catch (AuthException e) { lines.Add("FAIL: " + e.Message + " (" + e.Code + ")"); rc = 1; }
        catch (Exception e) { lines.Add("FAIL: " + e.Message); rc = 1; }
        // This runs after both catches, so the file is written even when a check threw. A failure
        // while writing escapes to Main, which logs it and returns 1.
        File.WriteAllText(outFile, string.Join(Environment.NewLine, lines.ToArray()), System.Text.Encoding.UTF8);
        return rc;
    }

    static LoginService CreateLoginService()
    {
        // Config and session files are resolved next to the executable, not the working directory.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        return new LoginService(OnlineConfig.Load(OnlineConfig.DefaultPath(dir)),
                                new SessionStore(SessionStore.DefaultPath(dir)));
    }

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // Every account request is HTTPS. Enabling a modern protocol never
            // weakens certificate validation.
            Net.EnableModernTls();

            // Self-test returns before any Application is created and defaults its work folder to
            // test-work beside the executable.
            if (args.Length > 0 && args[0] == "--self-test")
                return SelfTest.Run(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-work"));
            if (args.Length > 1 && args[0] == "--check-online")
                return CheckOnline(args[1]);
            // `--release-key-init <file>` generates a fresh release-signing key.
            // Exits before any window so it runs headless.
            if (args.Length > 1 && args[0] == "--release-key-init")
                return LauncherUpdater.KeyInitCommand(args[1]);

            // The headless modes above never reach a WPF type; the window modes live in a method
            // of their own, so Main itself runs where WPF does not.
            return RunWindows(args);
        }
        catch (Exception e)
        {
            // Startup failures leave error.log beside the executable and exit with 1.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log"), e.ToString());
            return 1;
        }
    }

    static int RunWindows(string[] args)
    {
        string shotPath = args.Length > 1 && args[0] == "--screenshot" ? args[1] : null;

        // Only one Application may exist per process, and every window mode below shares this
        // one.
        var app = new Application();
        if (args.Length > 1 && args[0] == "--ui-test")
        {
            string dir = args[1];
            Directory.CreateDirectory(dir);
            // The test run ends when this window closes, which happens in the finally block
            // below.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var w = new MainWindow(null, Path.Combine(dir, "ui-state.json"), null, null);
            w.Loaded += delegate
            {
                // Let WPF finish the initial layout and every queued binding pass before reading controls.
                w.Dispatcher.BeginInvoke(new Action(delegate
                {
                    var results = new System.Collections.Generic.List<string>();
                    try
                    {
                        w.UiTest(dir, results);
                        // This runs after the main window test in the same pass, so an
                        // exception there skips it.
                        ObvoRia.LoginWindow.UiTest(dir, results);
                    }
                    catch (Exception e)
                    {
                        File.WriteAllText(Path.Combine(dir, "ui-failure.txt"), e.ToString());
                        // This sets the value that Main returns once app.Run ends.
                        Environment.ExitCode = 1;
                    }
                    finally
                    {
                        // Partial results are still written, and closing the window ends
                        // app.Run.
                        File.WriteAllText(Path.Combine(dir, "ui-results.txt"), string.Join(Environment.NewLine, results.ToArray()), System.Text.Encoding.UTF8);
                        w.Close();
                    }
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            };
            app.Run(w);
            return Environment.ExitCode;
        }
        if (args.Length > 1 && args[0] == "--login-screenshot")
        {
            app.Run(new ObvoRia.LoginWindow(CreateLoginService(), false, args[1]));
            return 0;
        }

        // Only the screenshot and normal runs reach this point. Marking the exception handled
        // keeps the app alive after the message.
        app.DispatcherUnhandledException += delegate(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message, "ObvoRia Store");
            e.Handled = true;
        };

        if (shotPath != null)
        {
            app.Run(new ObvoRia.MainWindow(shotPath, null, null, null));
            return 0;
        }

        // Account sign-in is the FIRST window.
        AppFlow.Start(app, CreateLoginService());
        // The Application runs with no main window; AppFlow opens the windows and decides when
        // to shut down.
        app.Run();
        return 0;
    }
}
}
