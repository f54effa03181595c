/*
 * Checks for launcher updates and installs them through WPF dialogs. Start builds the updater from
 * config, cleans up old files next to the running exe in the background, then checks quietly after
 * 2.5 seconds and posts any offer back to the UI dispatcher. CheckNow runs the same check when
 * asked and always reports the result. Both paths lead to Offer, which asks the user and then
 * calls Install. Install downloads the update with a progress window, swaps the exe, restarts it
 * and shuts the app down. The static fields busy and skipped are shared by all these paths.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace ObvoRia {
  /// <summary>ตัวตรวจ/ติดตั้งอัปเดต + ไดอะล็อก</summary>
  public static class LauncherUpdateUi {
    /// <summary>
    /// Set by Start; while it is still null, CheckNow reports that no server is configured.
    /// </summary>
    static LauncherUpdater updater;
    /// <summary>
    /// True only while Install runs, from before its window opens until its finally block; Offer
    /// and CheckNow return early while it is set.
    /// </summary>
    static bool busy;
    /// <summary>
    /// Version the user last declined; automatic offers of that same version are suppressed.
    /// </summary>
    static string skipped;

    public static LauncherUpdater Updater { get { return updater; } }

    /// <summary>เรียกตอนเริ่มโปรแกรม: เก็บไฟล์เก่า + ตรวจเงียบๆ หลัง 2.5 วิ</summary>
    public static void Start(OnlineConfig config) {
      updater = LauncherUpdater.FromConfig(config);
      // If the exe path cannot be found, only the cleanup is skipped; the update check still runs.
      string exe = null; try { exe = LauncherUpdater.CurrentExe(); } catch (Exception) { }
      if (exe != null) Task.Run(delegate { LauncherUpdater.CleanupOld(exe); });
      if (!updater.Available) return;
      // The dispatcher is captured on the UI thread because the delayed check runs on a pool
      // thread and must post Offer back through it.
      var d = Application.Current.Dispatcher;
      Task.Run(delegate {
        Thread.Sleep(2500);
        LauncherRelease r;
        // Errors in the background check are swallowed; only manual checks report them.
        try { r = updater.Latest(); } catch (Exception) { return; }
        if (LauncherUpdater.IsNewer(r, AppInfo.Version)) d.BeginInvoke((Action)delegate { Offer(r, false); });
      });
    }

    static Window Owner() {
      var app = Application.Current;
      if (app == null) return null;
      // The active visible window is preferred, then any visible one; a null result makes Ask show
      // an unowned message box.
      return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible) ??
             app.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible);
    }

    static MessageBoxResult Ask(string text, MessageBoxButton buttons, MessageBoxImage icon) {
      var o = Owner();
      return o != null ? MessageBox.Show(o, text, "ObvoRia Store", buttons, icon)
                       : MessageBox.Show(text, "ObvoRia Store", buttons, icon);
    }

    /// <summary>เรียกจากปุ่ม ตรวจหาอัปเดตโปรแกรม — เตือนเสมอแม้เวอร์ชันล่าสุดแล้ว</summary>
    public static async void CheckNow(Action<string> notify) {
      if (updater == null || !updater.Available) {
        // If the updater is missing or KeyReady is true, the message says the server is not
        // configured; otherwise it says this build has no auto-update.
        Ask(updater == null || updater.KeyReady
              ? "ยังไม่ได้ตั้งค่าเซิร์ฟเวอร์ (DownloadUrl ใน Config/online.json) จึงตรวจอัปเดตไม่ได้"
              : "โปรแกรมรุ่นนี้ยังไม่มีระบบอัปเดตอัตโนมัติ ดาวน์โหลดรุ่นใหม่จากร้านแทน", MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }
      // Returns silently while an install is already running.
      if (busy) return;
      notify("กำลังตรวจหาอัปเดตโปรแกรม…");
      LauncherRelease r;
      // After the await, execution resumes on the UI thread, so notify and Ask can touch the UI.
      try { r = await Task.Run(() => updater.Latest()); }
      catch (AuthException ex) {
        notify("");
        // A bad_signature code gets a warning icon; other auth errors get an information icon.
        Ask(ex.Message, MessageBoxButton.OK, ex.Code == "bad_signature" ? MessageBoxImage.Warning : MessageBoxImage.Information);
        return;
      } catch (Exception ex) {
        notify("");
        Ask("ตรวจหาอัปเดตไม่สำเร็จ: " + ex.Message, MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }
      notify("");
      if (!LauncherUpdater.IsNewer(r, AppInfo.Version)) {
        Ask("ObvoRia Store " + AppInfo.Version + " เป็นเวอร์ชันล่าสุดแล้ว", MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }
      // Clearing skipped lets a version declined earlier be offered again on a manual check.
      skipped = null;
      Offer(r, true);
    }

    static void Offer(LauncherRelease r, bool manual) {
      if (busy || (!manual && skipped == r.Version)) return;
      string text = "มี ObvoRia Store เวอร์ชันใหม่ " + r.Version + " (ตอนนี้ " + AppInfo.Version + ")" +
                    (r.Notes.Length > 0 ? "\n\n" + r.Notes : "") +
                    "\n\nอัปเดตตอนนี้? โปรแกรมจะปิดแล้วเปิดใหม่เอง (ไฟล์ผ่านการตรวจลายเซ็นของ ObvoRia แล้ว)";
      // Any answer other than Yes, including closing the box, records the version as skipped.
      if (Ask(text, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) {
        skipped = r.Version;
        return;
      }
      // Another offer may have started an install while this prompt waited.
      if (!busy) Install(r);
    }

    /// <summary>มีการดาวน์โหลด/อัปโหลดกำลังรันอยู่หรือไม่ — ห้ามอัปเดตพร้อมกัน</summary>
    public static Func<bool> TransferRunning = delegate { return false; };

    static async void Install(LauncherRelease r) {
      // This check comes before busy is set, so a refusal changes no state.
      if (TransferRunning()) {
        Ask("กำลังดาวน์โหลด/อัปโหลดเกมอยู่ รอให้เสร็จก่อน แล้วกด ตรวจหาอัปเดตโปรแกรม ที่หน้า การตั้งค่า",
            MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }
      string exe;
      try { exe = LauncherUpdater.CurrentExe(); }
      catch (Exception ex) { Ask("หาไฟล์โปรแกรมไม่พบ: " + ex.Message, MessageBoxButton.OK, MessageBoxImage.Error); return; }
      // busy is set only after the exe is found, so the early returns above never leave it stuck
      // at true.
      busy = true;
      var win = new Window { Title = "อัปเดต ObvoRia Store", Width = 480, Height = 190,
        WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize,
        Background = Ui.B("#171717"), Foreground = Ui.White, FontFamily = new System.Windows.Media.FontFamily("Leelawadee UI, Segoe UI"),
        FontSize = 15, ShowInTaskbar = true, Topmost = true };
      var panel = new StackPanel { Margin = new Thickness(24) };
      win.Content = panel;
      var status = Ui.T("กำลังดาวน์โหลด ObvoRia Store " + r.Version + "…", 16d, null, true);
      panel.Children.Add(status);
      var bar = new ProgressBar { Height = 8, Margin = new Thickness(0, 16, 0, 0), Maximum = 100,
        Foreground = Ui.Orange, Background = Ui.B("#2a2a2a"), BorderThickness = new Thickness(0) };
      panel.Children.Add(bar);
      var cts = new CancellationTokenSource();
      bool done = false;
      // Closing the window mid-download cancels it; done keeps the programmatic Close calls in the
      // catch blocks, and the close at shutdown, from cancelling.
      win.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) { if (!done) cts.Cancel(); };
      win.Show();
      // The outer finally resets busy on every exit path, including failures and cancellation.
      try {
        try {
          var d = win.Dispatcher;
          string tmp = await Task.Run(() => updater.Download(r, exe, delegate(TransferProgress pr) {
            // Progress is posted to the window's dispatcher with BeginInvoke, so the download
            // thread never waits on the UI.
            d.BeginInvoke((Action)delegate { bar.Value = pr.Percent; });
          }, cts.Token));
          status.Text = "กำลังติดตั้ง…"; bar.Value = 100;
          LauncherUpdater.Swap(exe, tmp);
          // done is set before the restart so that closing the window during Shutdown does not
          // trigger cancellation.
          done = true;
          var ps = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = System.IO.Path.GetDirectoryName(exe) };
          Process.Start(ps);
          Application.Current.Shutdown();
        } catch (OperationCanceledException) {
          // A cancelled download closes the window without any message.
          done = true; win.Close();
        } catch (UnauthorizedAccessException) {
          done = true; win.Close();
          // A write permission error gets its own advice to move the program folder.
          Ask("ไม่มีสิทธิ์เขียนไฟล์ในโฟลเดอร์ของโปรแกรม จึงอัปเดตเองไม่ได้\n" +
              "ย้ายโฟลเดอร์ ObvoRia Store ไปไว้ในโฟลเดอร์ของคุณ (เช่น Documents) แล้วลองใหม่",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        } catch (AuthException ex) {
          done = true; win.Close();
          Ask("อัปเดตไม่สำเร็จ: " + ex.Message, MessageBoxButton.OK, MessageBoxImage.Warning);
        } catch (Exception ex) {
          done = true; win.Close();
          Ask("อัปเดตไม่สำเร็จ: " + ex.Message + "\nโปรแกรมเดิมยังใช้งานได้ตามปกติ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
      } finally { busy = false; }
    }
  }
}
