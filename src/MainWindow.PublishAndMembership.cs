/*
 * Builds the admin publish dialog, the membership store and status card, the PromptPay subscribe
 * window and the admin grant/revoke tools. PublishDialog only collects and pre-fills fields, then
 * closes and hands the values to StartPublish. The store's plan cards call SubscribeWithPlan, and
 * SubscribeDialog keeps its PayUi in the payUi field before starting RunPayment. OnPaid and the
 * retry button both go through RefreshMembership, which clears the cached membership and releases
 * and calls LoadMembership again. MembershipBox ties the membership, membershipError,
 * membershipFor and membershipLoading fields to the account that is currently signed in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ObvoRia {
public partial class MainWindow : Window {

  // ----------------- เผยแพร่เกม (แอดมินเท่านั้น) -----------------

  static string NextVersion(string v) {
    // ปรับปรุงจากรูปในรายการสำหรับช่วยกรอก ไม่ใช่ข้อตำหนิ
    var parts = (v ?? "").Split('.');
    // Only the last dot-separated part is bumped: "1.0.9" becomes "1.0.10", and a single number
    // "3" becomes "4".
    int n;
    // NumberStyles.None accepts plain digits only, so a last part such as "9-beta" or " 9" does
    // not parse and falls through to the suffix case.
    if (parts.Length > 0 && int.TryParse(parts[parts.Length - 1],
        NumberStyles.None, CultureInfo.InvariantCulture, out n)) {
      // The other parts are kept as typed; only the last element of the split array is replaced
      // before joining.
      parts[parts.Length - 1] = (n + 1).ToString(CultureInfo.InvariantCulture);
      return string.Join(".", parts);
    }
    // Null or empty input gives "1.0.0", because "".Split gives one empty part that fails to
    // parse. Any other unparsable version gets ".1" appended, so "1.0-rc" becomes "1.0-rc.1".
    return string.IsNullOrEmpty(v) ? "1.0.0" : v + ".1";
  }

  /// <summary>
  /// Each field is pre-filled from current (the server release) first, then from the local game g,
  /// then from defaults. The Start button only reads the fields, closes the dialog and calls
  /// StartPublish with those values.
  /// </summary>
  void PublishDialog(Game g, ReleaseInfo current) {
    // Both conditions are required: an admin account that is also signed in online.
    if (!IsAdmin || !DownloadsOnline) { Alert("เฉพาะบัญชีแอดมินที่ออนไลน์อยู่จึงเผยแพร่เกมได้"); return; }
    // A non-null transferGame means a transfer is still running, so a second publish cannot start
    // on top of it.
    if (transferGame != null) { Alert("รอให้งานที่กำลังทำอยู่เสร็จก่อน"); return; }
    // The dialog counts as a new game only when there is neither a local game nor a server
    // release; in every other case the id is fixed.
    bool isNew = g == null && current == null;
    var w = Dialog(isNew ? "เผยแพร่เกมใหม่" : "เผยแพร่เวอร์ชันใหม่", 640, 820);
    var p = new StackPanel { Margin = new Thickness(24) };
    w.Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
    p.Children.Add(T(isNew ? "เผยแพร่เกมใหม่" : "เผยแพร่เวอร์ชันใหม่", 25, bold: true));
    var note = T("ระบบจะบีบอัดทั้งโฟลเดอร์ที่มีไฟล์ .exe แล้วอัปโหลดเข้าที่เก็บไฟล์ส่วนตัวของร้าน\n" +
      "บัญชีที่มีสิทธิ์จะเห็นเวอร์ชันนี้ในหน้า ดาวน์โหลด ทันทีที่เสร็จ", 14, Muted);
    note.TextWrapping = TextWrapping.Wrap;
    p.Children.Add(note);
    // The game id prefers the release's GameId over the local game's Id, so an existing release
    // keeps its server id.
    var fId = Input(p, "รหัสเกม (a-z 0-9 . _ - ใช้ถาวร เปลี่ยนภายหลังไม่ได้)",
      current != null ? current.GameId : g != null ? g.Id : "");
    // The id becomes read-only for existing games, and the muted colour shows that it cannot be
    // edited.
    fId.IsReadOnly = !isNew;
    if (!isNew) fId.Foreground = Muted;
    var fTitle = Input(p, "ชื่อเกม", current != null ? current.Title : g != null ? g.Title : "");
    // The price defaults to the release price, then the local price, then 0, formatted with
    // invariant culture so the parse below reads it back the same way.
    var fPrice = Input(p, "ราคา (บาท) • 0 = ฟรี ทุกบัญชีที่เข้าสู่ระบบเล่นได้ • มากกว่า 0 = เฉพาะสมาชิกรายเดือน (หรือบัญชีที่แอดมินมอบสิทธิ์)",
      (current != null ? current.PriceThb : g != null ? g.Price : 0m).ToString(CultureInfo.InvariantCulture));
    // For an existing release the suggested version is the next one after the published version,
    // for example 1.0.9 gives 1.0.10. A new game starts at 1.0.0.
    var fVersion = Input(p, "เวอร์ชันที่จะเผยแพร่ เช่น 1.0.9",
      current != null ? NextVersion(current.Version) : "1.0.0");
    // ค่าเริ่มต้น: ตำแหน่งเกมของแอดมินเอง (คลิกที่ไหนก็ได้ในโฟลเดอร์นั้น — ระบบจะเผยแพร่ 'ทั้งโฟลเดอร์' โดยใช้ไฟล์นี้เป็นไฟล์เริ่มแพ็ก)
    var defExe = isNew ? "" : g != null && !string.IsNullOrWhiteSpace(g.Executable)
        && File.Exists(FullFile(g.Executable))
      ? Path.GetFullPath(FullFile(g.Executable))
      : "";
    // defExe is an absolute path only when the local game's executable exists on disk; for new
    // games it stays empty, and the admin picks a file.
    var fExe = Input(p, "ไฟล์ .exe ของเกม (เผยแพร่ทั้งโฟลเดอร์ที่ไฟล์นี้อยู่)", defExe);
    ChooseFile(p, "เลือกไฟล์เกม", fExe, "Windows application|*.exe");
    var fNotes = Input(p, "รายละเอียดอัปเดต (ไม่บังคับ)", "", true);
    var row = Row();
    row.Margin = new Thickness(0, 24, 0, 0);
    row.Children.Add(Btn("เริ่มเผยแพร่", () => {
      // The id is trimmed and lowercased here. Its format is not checked in this handler.
      var id = fId.Text.Trim().ToLowerInvariant();
      var title = fTitle.Text.Trim();
      decimal price;
      // Invariant culture with NumberStyles.Number accepts "1,500.50" as 1500.50, with the comma
      // read as a thousands separator. A leading minus sign is also accepted here.
      var priceOk = decimal.TryParse(fPrice.Text.Trim(), NumberStyles.Number,
        CultureInfo.InvariantCulture, out price);
      // A bad price keeps the dialog open with all fields intact, because the return comes before
      // w.Close.
      if (!priceOk) { Alert("ราคาไม่ถูกต้อง"); return; }
      var version = fVersion.Text.Trim();
      var exeFile = fExe.Text.Trim();
      var notes = fNotes.Text.Trim();
      // The dialog closes first, so its modal ShowDialog returns while the publish runs.
      w.Close();
      // The local game g is passed along, so StartPublish can relate the upload to that game; it
      // is null for a brand-new game.
      StartPublish(id, title, price, version, exeFile, notes, g);
    }, true, "upload"));
    var cancel = Btn("ยกเลิก", () => w.Close()); cancel.Margin = new Thickness(12, 0, 0, 0);
    row.Children.Add(cancel);
    p.Children.Add(row);
    w.ShowDialog();
  }

  // ----------------- สมาชิก ObvoRia (จ่ายครั้งเดียว ใช้ได้ทุกเกมในร้าน) -----------------

  /// <summary>true ถ้าบัญชีที่เข้าสู่ระบบเป็นสมาชิกอยู่ (แอดมินนับเป็นสมาชิกเสมอ)</summary>
  bool MemberNow { get { return membership != null && (membership.IsMember || membership.IsAdmin); } }

  /// <summary>
  /// The checks run in order: a launchable local exe wins, then local-only mode, then membership or
  /// a free price; everyone else is sent to the store.
  /// </summary>
  Button GameAction(Game g) {
    bool launchable = !string.IsNullOrWhiteSpace(g.Executable)
      && File.Exists(FullFile(g.Executable));
    // A game counts as launchable only when its Executable is set and the resolved file exists,
    // whatever its price or membership state.
    if (launchable) return Btn("เล่นเกม", () => Launch(g), true, "play");
    // In local-only mode there is no server to download from, so the button only tells the user to
    // pick an exe.
    if (user.Mode == AccessMode.LocalOnly)
      return Btn("ยังไม่ได้ติดตั้ง", () => { Alert("เลือกไฟล์ .exe ของเกมในหน้าแก้ไขเกมก่อน"); }, false, "game");
    // เกมที่ยังไม่ได้ปลดล็อกสำหรับบัญชีนี้ → สมาชิก/แอดมิน/เกมฟรี ไปหน้าดาวน์โหลด, คนอื่นไปหน้าร้านค้าเพื่อสมัครสมาชิก
    if (MemberNow || g.Price == 0)
      return Btn("ดาวน์โหลด", () => { Go("ดาวน์โหลด"); }, true, "download");
    // This is reached only when the account is not a member or admin and the price is non-zero.
    return Btn("สมัครสมาชิกเพื่อเล่น", () => { Go("ร้านค้า"); }, true, "star");
  }

  /// <summary>
  /// The status card is added only when online. The plan cards fall back to a default
  /// MembershipInfo, so they still render before membership has loaded or when offline.
  /// </summary>
  void MembershipStore() {
    content.Children.Add(T("สมาชิก ObvoRia", 30, bold: true));
    var note = T("จ่ายครั้งเดียวต่อรอบ เล่นได้ทุกเกมในร้าน • ชำระด้วยพร้อมเพย์ (สแกน QR) ระบบยืนยันยอดให้อัตโนมัติ", 15, Muted);
    note.TextWrapping = TextWrapping.Wrap; note.Margin = new Thickness(0, 6, 0, 18);
    content.Children.Add(note);
    if (DownloadsOnline) {
      var box = MembershipBox();
      if (box != null) content.Children.Add(box);
    }
    // A new MembershipInfo supplies the default prices and day counts shown while membership is
    // null.
    var info = membership ?? new MembershipInfo();
    var plans = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 4, 0, 8) };
    // Each card gets its plan key ("monthly" or "yearly"), which PlanCard passes on to
    // SubscribeWithPlan.
    plans.Children.Add(PlanCard("รายเดือน", info.PriceText,
      "ต่อ " + info.Days + " วัน", null, "monthly", false));
    // The saving line is passed as the badge only when YearlySavingSatang is positive. Otherwise
    // the yearly card gets no pill and uses the generic note.
    plans.Children.Add(PlanCard("รายปี", info.YearlyPriceText,
      "ต่อ " + info.YearlyDays + " วัน",
      info.YearlySavingSatang > 0 ? "ประหยัด " + MembershipInfo.Baht(info.YearlySavingSatang)
        + " เทียบกับรายเดือน 12 ครั้ง" : null, "yearly", true));
    content.Children.Add(plans);
    var perks = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
    perks.Children.Add(T("สิทธิ์ที่สมาชิกได้รับ", 20, bold: true));
    // Each perk becomes a row with a check glyph followed by wrapped text.
    foreach (var txt in new[] { "ดาวน์โหลดและเล่นได้ทุกเกมในร้าน ObvoRia",
        "เกมใหม่ที่เพิ่มเข้าร้านเล่นได้ทันทีไม่ต้องจ่ายเพิ่ม",
        "อัปเดตเกมเวอร์ชันใหม่จากหน้า ดาวน์โหลด ได้ตลอดอายุสมาชิก",
        "ต่ออายุได้ตลอด เวลาที่เหลือจะต่อท้ายให้ ไม่หาย",
        "ไม่ตัดเงินอัตโนมัติ จ่ายเองทีละรอบด้วย QR พร้อมเพย์" }) {
      var r = Row();
      r.Margin = new Thickness(0, 10, 0, 0);
      r.Children.Add(Glyph("check", Ui.OkText, 20));
      var lb = T(txt, 15, White, false);
      lb.TextWrapping = TextWrapping.Wrap;
      r.Children.Add(lb);
      perks.Children.Add(r);
    }
    var keyInfo = T("เกมจากร้านต้องออนไลน์ตอนเปิดเล่น เพื่อตรวจสิทธิ์สมาชิกกับเซิร์ฟเวอร์", 13, Muted);
    keyInfo.Margin = new Thickness(0, 14, 0, 0);
    keyInfo.TextWrapping = TextWrapping.Wrap;
    perks.Children.Add(keyInfo);
    var box2 = Box(perks);
    box2.Margin = new Thickness(0, 8, 0, 16);
    content.Children.Add(box2);
  }

  /// <summary>
  /// A non-null badge adds the orange pill and replaces the default note text. highlight marks the
  /// card's button as primary and gives the card an orange border.
  /// </summary>
  FrameworkElement PlanCard(string name, string price, string per, string badge,
      string plan, bool highlight) {
    var p = new StackPanel { Margin = new Thickness(22, 20, 22, 20) };
    var head = Row();
    head.Children.Add(T(name, 22, bold: true));
    // The pill always shows the same fixed label; the badge text itself appears in the note below.
    if (badge != null) {
      var pill = T("คุ้มกว่า", 12, B("#171717"), true);
      var pillBox = Box(pill, Orange, 6);
      pillBox.Padding = new Thickness(8, 3, 8, 3);
      pillBox.BorderThickness = new Thickness(0);
      pillBox.Margin = new Thickness(12, 0, 0, 0);
      head.Children.Add(pillBox);
    }
    p.Children.Add(head);
    var priceRow = Row();
    priceRow.Margin = new Thickness(0, 12, 0, 0);
    priceRow.Children.Add(T(price, 38, Orange, true));
    var unit = T(" " + per, 16, Muted);
    unit.VerticalAlignment = VerticalAlignment.Bottom;
    unit.Margin = new Thickness(6, 0, 0, 8);
    priceRow.Children.Add(unit);
    p.Children.Add(priceRow);
    // With no badge, the note falls back to a fixed muted line.
    var note = T(badge ?? "ยืดหยุ่น เริ่มต้นง่าย", 14, badge != null ? Ui.OkText : Muted);
    note.Margin = new Thickness(0, 6, 0, 16);
    note.TextWrapping = TextWrapping.Wrap;
    p.Children.Add(note);
    // The button reads "renew" only when membership is loaded and IsMember is true. An admin who
    // is not a member sees "subscribe".
    var action = MemberNow && membership != null && membership.IsMember ? "ต่ออายุ " + name : "สมัคร" + name;
    // The lambda captures the plan key, so each card subscribes to its own plan.
    var b = Btn(action, () => SubscribeWithPlan(plan), highlight, "star");
    b.HorizontalAlignment = HorizontalAlignment.Stretch;
    p.Children.Add(b);
    var box = Box(p);
    box.Margin = new Thickness(0, 0, 14, 8);
    if (highlight) box.BorderBrush = Orange;
    return box;
  }

  /// <summary>บังคับตรวจสมาชิกใหม่ (หลังชำระเงินเสร็จ / ผู้ดูแลเปลี่ยนสิทธิ์)</summary>
  void RefreshMembership() {
    // Releases are cleared along with membership, so nothing cached under the old membership state
    // is kept.
    membership = null; membershipError = null; releases = null; releasesError = null;
    LoadMembership();
  }

  /// <summary>การ์ดสถานะสมาชิกในหน้าดาวน์โหลด — ผูกกับบัญชีที่เข้าสู่ระบบเสมอ (กัน async ของบัญชีเก่า)</summary>
  FrameworkElement MembershipBox() {
    // account is null when there is no session, and that null is compared like any other account
    // id.
    var account = user.Session != null ? user.Session.UserId : null;
    if (membershipFor != account) {
      // สลับบัญชี → ทิ้งสถานะของบัญชีก่อน แล้วดึงของบัญชีปัจจุบันใหม่
      membership = null; membershipError = null; membershipFor = account;
    }
    // A stored error blocks automatic reloading, so a failure does not trigger a fetch on every
    // render; only RefreshMembership, through the retry button, clears it.
    if (membership == null && !membershipLoading && membershipError == null) LoadMembership();
    var g = new Grid { Margin = new Thickness(18, 14, 18, 14) };
    g.ColumnDefinitions.Add(new ColumnDefinition());
    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    var left = new StackPanel();
    g.Children.Add(left);
    var side = Row();
    side.VerticalAlignment = VerticalAlignment.Center;
    Grid.SetColumn(side, 1);
    g.Children.Add(side);
    // The card is built from one local snapshot, so all branches see the same object even if a
    // load finishes meanwhile.
    var m = membership;
    if (m == null) {
      // ยังโหลดอยู่ หรือดึงไม่สำเร็จ — ไม่เสนอ "สมัคร" ทันที (รอรู้สถานะจริงก่อน)
      left.Children.Add(T("สมาชิก ObvoRia", 18, Orange, true));
      // With no error and no load running, the card still says it is checking, because
      // LoadMembership was just requested above.
      var lb = T(membershipLoading ? "กำลังตรวจสถานะสมาชิก…"
          : (membershipError ?? "กำลังตรวจสถานะสมาชิก…"), 14,
          membershipError != null ? Ui.ErrorText : Muted);
      lb.TextWrapping = TextWrapping.Wrap;
      left.Children.Add(lb);
      // The retry button appears only in the error case, not while loading.
      if (membershipError != null)
        side.Children.Add(Btn("ลองอีกครั้ง", RefreshMembership, false, "refresh"));
    } else if (m.IsAdmin) {
      left.Children.Add(T("แอดมินร้าน", 18, Orange, true));
      left.Children.Add(T("ดาวน์โหลดและเล่นได้ทุกเกม • จัดการสมาชิกได้ที่หน้า การตั้งค่า", 14, Muted));
    } else if (m.IsMember) {
      left.Children.Add(T("สมาชิก ObvoRia • ใช้งานได้", 18, Ui.OkText, true));
      left.Children.Add(T("ใช้ได้ถึง " + m.UntilText + " • ดาวน์โหลดและเล่นได้ทุกเกม", 14, Muted));
      side.Children.Add(Btn("ต่ออายุสมาชิก", () => { Go("ร้านค้า"); }, false, "star"));
    } else {
      left.Children.Add(T("สมัครสมาชิก " + m.PriceText + " / " + m.Days + " วัน", 18, Orange, true));
      var lb = T("ดาวน์โหลดและเล่นได้ทุกเกมในร้าน • ชำระด้วยพร้อมเพย์ (สแกน QR) ระบบยืนยันยอดให้อัตโนมัติ"
          + (m.Until != null ? "\nสมาชิกเดิมหมดอายุเมื่อ " + m.UntilText : ""), 14, Muted);
      lb.TextWrapping = TextWrapping.Wrap;
      left.Children.Add(lb);
      side.Children.Add(Btn("ดูแพ็กสมาชิก", () => { Go("ร้านค้า"); }, true, "star"));
    }
    var card = Box(g);
    // The orange border marks only a loaded, non-member, non-admin account. The loading, error,
    // admin and member states use the plain line colour.
    card.BorderBrush = (m != null && !m.IsMember && !m.IsAdmin) ? Orange : Line;
    card.Margin = new Thickness(0, 0, 0, 16);
    return card;
  }

  /// <summary>เสนอสมัครสมาชิก — ทดสอบอัตโนมัติไม่แสดงกล่องยืนยัน</summary>
  void AskSubscribe(string why) {
    // In UI testing no box is shown. The prompt text goes to lastAlert, and the subscribe dialog
    // is not opened.
    if (uiTesting) { lastAlert = why; return; }
    if (MessageBox.Show(this, why + "\n\nสมัครสมาชิกตอนนี้?", "ObvoRia Store",
        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
      SubscribeDialog();
  }

  /// <summary>กล่องยืนยัน — ในโหมดทดสอบตอบ " ใช่ " เสมอ (กันแอปหยุดรอคน)</summary>
  bool Confirm(string text) {
    // Without this, a test run would block on the modal box.
    if (uiTesting) return true;
    return MessageBox.Show(this, text, "ObvoRia Store",
      MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
  }

  /// <summary>เกมนี้เป็นเกมของร้าน (อยู่ในรายการเซิร์ฟเวอร์/ตัวบันทึกจากเซิร์ฟเวอร์)</summary>
  bool ServerGame(Game g) {
    // An offline session, a null game or an id that does not match the server's id pattern can
    // never be a store game.
    if (!DownloadsOnline || g == null || !DownloadService.IdRe.IsMatch(g.Id ?? "")) return false;
    // Appearing in the loaded release list is enough; otherwise the check falls back to an install
    // marker in the downloads folder.
    if (releases != null && releases.Any(r => r.GameId == g.Id)) return true;   // แน่นอนว่าอยู่ในรายการ
    return GameInstaller.ReadMarker(downloads.BaseDir, g) != null;              // ติดตั้งจากเซิร์ฟเวอร์
  }

  /// <summary>PNG bytes (QR) → WPF image source (ไม่ใช้ System.Drawing)</summary>
  static ImageSource PngImage(byte[] png) {
    // OnLoad makes EndInit read the whole stream, so the MemoryStream can be disposed right after.
    // Freeze makes the bitmap immutable and usable from other threads.
    var bmp = new System.Windows.Media.Imaging.BitmapImage();
    using (var ms = new MemoryStream(png)) {
      bmp.BeginInit();
      bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
      bmp.StreamSource = ms;
      bmp.EndInit();
    }
    bmp.Freeze();
    return bmp;
  }

  /// <summary>
  /// The parameterless overload always opens the monthly plan.
  /// </summary>
  void SubscribeDialog() { SubscribeDialog("monthly"); }

  void SubscribeDialog(string plan) {
    // Payments need an online session.
    if (!DownloadsOnline) { Alert("ต้องเข้าสู่ระบบแบบออนไลน์ก่อนจึงสมัครสมาชิกได้"); return; }
    // Only one payment window exists at a time. An open one is brought to the front, and the
    // requested plan is ignored in that case.
    if (payUi != null && !payUi.Closed) { payUi.W.Activate(); return; }   // มีหน้าจ่ายเงินค้างอยู่แล้ว
    // info may be null before membership has loaded, and the literal prices and day counts below
    // are used then.
    var info = membership;   // แสดงราคาตามแผนที่เลือก (รายเดือนหรือรายปี)
    var w = Dialog("สมัครสมาชิก ObvoRia", 520, 780);
    // payUi holds the window's state so later calls can find it; RunPayment and the Closed handler
    // share the same ui object.
    var ui = new PayUi { W = w, Plan = plan };
    payUi = ui;
    // Any plan other than "yearly" shows the monthly text.
    bool yearly = plan == "yearly";
    var p = new StackPanel { Margin = new Thickness(24) };
    // หน้าต่างในแท่น 1280×900 — กันปุ่ม "ปิด" หล่นลงนอกจอ
    w.Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    p.Children.Add(T((info != null && info.IsMember ? "ต่ออายุสมาชิก ObvoRia" : "สมัครสมาชิก ObvoRia"), 25, bold: true));
    var desc = T((!yearly
      ? (info != null ? info.PriceText : "฿199.00") + " • แพ็กรายเดือน ใช้ได้ " + (info != null ? info.Days : 30) + " วัน"
      : (info != null ? info.YearlyPriceText : "฿1,990") + " • แพ็กรายปี ใช้ได้ " + (info != null ? info.YearlyDays : 365) + " วัน")
      + (info != null && info.IsMember ? " (ต่อจากวันหมดอายุเดิม)" : "")
      + " • ดาวน์โหลดและเล่นได้ทุกเกม",
      15, Muted, false);
    desc.TextWrapping = TextWrapping.Wrap;
    p.Children.Add(desc);
    ui.Status = T("กำลังสร้าง QR พร้อมเพย์…", 16, Orange, true);
    ui.Status.TextWrapping = TextWrapping.Wrap;
    ui.Status.Margin = new Thickness(0, 16, 0, 12);
    p.Children.Add(ui.Status);
    ui.Qr = new Image { Stretch = Stretch.Uniform };
    // Nearest-neighbour scaling keeps the QR modules sharp when the image is stretched to the
    // frame.
    RenderOptions.SetBitmapScalingMode(ui.Qr, BitmapScalingMode.NearestNeighbor);
    var qrFrame = new Border {
      Width = 320, Height = 320, Background = Brushes.White, CornerRadius = new CornerRadius(12),
      Padding = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Center, Child = ui.Qr
    };
    p.Children.Add(qrFrame);
    ui.Countdown = T("", 13, Muted);
    ui.Countdown.HorizontalAlignment = HorizontalAlignment.Center;
    ui.Countdown.Margin = new Thickness(0, 8, 0, 0);
    p.Children.Add(ui.Countdown);
    ui.TestNote = T("โหมดทดสอบของผู้ให้บริการชำระเงิน • ยังไม่ใช่การชำระเงินจริง", 13, Ui.ErrorText, bold: true);
    ui.TestNote.Visibility = Visibility.Collapsed;
    ui.TestNote.HorizontalAlignment = HorizontalAlignment.Center;
    p.Children.Add(ui.TestNote);
    var hint = T("สแกนด้วยแอปธนาคารหรือแอปที่รองรับพร้อมเพย์ แล้วรอที่หน้านี้ ระบบจะยืนยันยอดกับผู้ให้บริการชำระเงินให้อัตโนมัติ\nQR ใช้ได้ 15 นาที • ปิดหน้านี้ก่อนจ่าย = ยกเลิก QR", 13, Muted);
    hint.TextWrapping = TextWrapping.Wrap;
    hint.Margin = new Thickness(0, 12, 0, 0);
    p.Children.Add(hint);
    var row = Row();
    row.Margin = new Thickness(0, 18, 0, 0);
    // The button only does something once ui.Start has a hosted URL. Failures to start the browser
    // are ignored.
    ui.OpenWeb = Btn("เปิด QR ในเบราว์เซอร์", () => {
      if (ui.Start != null && !string.IsNullOrEmpty(ui.Start.HostedUrl))
        try { Process.Start(new ProcessStartInfo(ui.Start.HostedUrl) { UseShellExecute = true }); } catch { }
    }, false, "image");
    ui.OpenWeb.Visibility = Visibility.Collapsed;   // โชว์เมื่อบริการคืน photoUrl แล้วเท่านั้น
    ui.OpenWeb.Margin = new Thickness(0, 0, 12, 0);
    row.Children.Add(ui.OpenWeb);
    row.Children.Add(Btn("ปิด", () => w.Close(), false, "close"));
    p.Children.Add(row);
    // Every await in RunPayment checks Closed, so closing the window stops polling and UI updates.
    // Closing before the payment is settled cancels that QR on the server.
    w.Closed += (s, e) => {
      ui.Closed = true;
      // Done marks a settled payment, so a paid QR is not cancelled when the window closes.
      if (ui.Start != null && !ui.Done) CancelPayment(ui.Start.PaymentId);
    };
    // Show is non-modal and returns at once, so RunPayment starts while the window stays open.
    w.Show();
    RunPayment(ui);
  }

  /// <summary>
  /// The QR is dimmed so it is not scanned again, and the countdown is cleared.
  /// </summary>
  void OnPaid(PayUi ui, PaymentResult r) {
    ui.Qr.Opacity = 0.2;
    ui.Countdown.Text = "";
    // A temporary MembershipInfo is used only to format the date the same way as UntilText; "-" is
    // shown when the result has no date.
    ui.Status.Text = "ชำระเงินสำเร็จ (ยืนยันโดยเซิร์ฟเวอร์) • สมาชิกใช้ได้ถึง "
      + (r.Until.HasValue ? new MembershipInfo { Until = r.Until }.UntilText : "-");
    ui.Status.Foreground = Ui.OkText;
    Notify("ชำระเงินสำเร็จ • สมาชิกใช้งานได้แล้ว");
    // Refreshing reloads membership, so the status card and buttons reflect the new expiry.
    RefreshMembership();
  }

  /// <summary>
  /// ในหน้าตั้งค่าเซิร์ฟเวอร์ (แอดมิน): มอบ / ยกเลิกสมาชิก ตามอีเมลบัญชี
  /// — ดูแลลูกค้าได้ ไม่ต้องให้ลูกค้ากลับไปจ่ายเอง (จ่ายผ่าน QR จะต่อท้ายวันที่เหลือให้เอง)
  /// </summary>
  void AdminMembershipTools(StackPanel p) {
    // The form adds no validation of its own: email, days and note are trimmed and passed as text
    // to AdminGrant and AdminRevoke, and the days are not parsed here.
    Rule(p);
    p.Children.Add(T("ระบบสมาชิก (แอดมิน)", 23, bold: true));
    var note = T("มอบหรือยกเลิกสมาชิกด้วยอีเมลของบัญชี (เช่น ทดสอบ หรือชดเชยลูกค้า) • การชำระเงินปกติระบบต่ออายุให้เองหลังเซิร์ฟเวอร์ยืนยันยอด", 14, Muted);
    note.TextWrapping = TextWrapping.Wrap;
    p.Children.Add(note);
    var fEmail = Input(p, "อีเมลบัญชี", "");
    var fDays = Input(p, "จำนวนวัน (1–366)", "30");
    var fNote = Input(p, "หมายเหตุ (ไม่บังคับ)", "");
    var row = Row();
    row.Margin = new Thickness(0, 14, 0, 0);
    // Grant sends the days field. Revoke uses only the email and note.
    row.Children.Add(Btn("มอบสมาชิก", () => AdminGrant(fEmail.Text.Trim(), fDays.Text.Trim(), fNote.Text.Trim()), true, "check"));
    var revoke = Btn("ยกเลิกสมาชิก", () => AdminRevoke(fEmail.Text.Trim(), fNote.Text.Trim()), false, "close");
    revoke.Margin = new Thickness(12, 0, 0, 0);
    row.Children.Add(revoke);
    p.Children.Add(row);
  }

}

}
