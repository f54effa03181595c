using System;
using System.IO;
using System.Windows;

namespace ObvoRia
{
    // Login → main window in ONE process.
    public static class AppFlow
    {
    /// <summary>
    /// Set once by Start and shared by every later window swap.
    /// </summary>
    static Application app;
    static LoginService svc;

    public static void Start(Application application, LoginService service)
    {
        app = application;
        svc = service;
        // Keep the process alive across the login→main swap; the final window
        // decides shutdown explicitly below.
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // A launcher update is checked while the user logs in. A failure here
        // never stops sign-in.
        try { LauncherUpdateUi.Start(service == null ? null : service.Config); }
        catch (Exception) {}
        ShowLogin(true);
    }

    static void ShowLogin(bool auto)
    {
        try
        {
            var w = new LoginWindow(svc, auto, null);
            w.Closed += (s, a) =>
            {
                // With explicit shutdown, nothing else ends the process, so a login closed without
                // a result has to shut the app down here.
                if (w.Result == null) { app.Shutdown(); return; }
                ShowMain(w.Result);
            };
            w.Show();
        }
        catch (Exception e) { Fail(e); }
    }

    static void ShowMain(UserContext ctx)
    {
        try
        {
            var m = new MainWindow(null, null, ctx, svc);
            m.Closed += (s, a) =>
            {
                // No value means the user is leaving; a value reopens login and is passed on as
                // its auto flag.
                if (!m.NextLogin.HasValue) { app.Shutdown(); return; }
                ShowLogin(m.NextLogin.Value);
            };
            m.Show();
            m.Activate();
        }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// The log write is best-effort so a failure there never hides the message box, and the
    /// shutdown is required because nothing closes the app on its own.
    /// </summary>
    static void Fail(Exception e)
    {
        try { File.WriteAllText(System.IO.Path.Combine(Ui.BaseDir, "error.log"), e.ToString()); } catch {}
        MessageBox.Show("เปิดหน้าต่างไม่สำเร็จ: " + e.Message, "ObvoRia Store", MessageBoxButton.OK, MessageBoxImage.Hand);
        app.Shutdown();
    }
    }
}
