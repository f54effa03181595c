/*
 * Runs the admin launch-key setup. It calls AdminInit on a worker thread. Any failure restores the
 * status text and shows an alert. On success it shows a modal dialog with the key id, the payment
 * state and a read-only public key that can be copied; in UI-testing mode it stores that text in
 * lastAlert instead.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObvoRia {
  public partial class MainWindow : Window {
    async void ShowLaunchKeySetup() {
      // Session and service are copied into locals so the background lambda uses the values read
      // here, not the fields as they stand after the await.
      var s = user.Session;
      var ds = downloads;
      Notify("กำลังเตรียมระบบตั๋ว…");
      LaunchKeyInfo k;
      try {
        k = await Task.Run(() => ds.AdminInit(s));
      } catch (AuthException e) {
        Notify(StatusText());
        Alert(e.Message);
        return;
      } catch (Exception e) {
        Notify(StatusText());
        Alert("เตรียมระบบตั๋วไม่สำเร็จ: " + e.Message);
        return;
      }
      Notify("ระบบตั๋วเปิดเกมพร้อมใช้งาน");
      var text = "ระบบตั๋วเปิดเกมพร้อมใช้งาน (กุญแจ " + k.Kid + ")\nรับชำระเงิน: " + (k.Payments ? "เปิดแล้ว" : "ยังไม่เปิด — ใส่คีย์ Stripe ใน Cloudflare ก่อน");
      // Skipping the dialog here keeps a modal window from blocking automated tests, and the
      // public key is kept so a test can check it.
      if (uiTesting) { lastAlert = text + "\n" + k.X; return; }

      var w = Dialog("ระบบตั๋วเปิดเกม", 640, 380);
      var panel = new StackPanel { Margin = new Thickness(24) };
      w.Content = panel;
      var head = T(text, 15, White, true);
      head.TextWrapping = TextWrapping.Wrap;
      panel.Children.Add(head);
      var keyBox = Input(panel, "กุญแจสาธารณะ (ใส่ในเกมตอน build • ไม่ใช่ความลับ)", k.X, false);
      keyBox.IsReadOnly = true;
      var row = Row();
      row.Margin = new Thickness(0, 16, 0, 0);
      row.Children.Add(Btn("คัดลอกกุญแจ", () => Clipboard.SetText(k.X), true, "check"));
      var close = Btn("ปิด", w.Close, false, null);
      close.Margin = new Thickness(12, 0, 0, 0);
      row.Children.Add(close);
      panel.Children.Add(row);
      w.ShowDialog();
    }
  }
}
