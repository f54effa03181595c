using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ObvoRia
{
    // ==========================================================
    // หน้าต่างหลัก
    // ==========================================================
    public partial class MainWindow : Window
    {
        // รอจนเงื่อนไขเป็นจริง (ใช้ในการทดสอบ UI) — ระหว่างรอให้ Dispatcher ทำงานต่อ
        static void WaitUntil(Func<bool> done, int timeoutMs)
        {
            // The condition is checked before any waiting, so a condition that is already true
            // returns at once even with a timeout of zero or less.
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < timeoutMs)
            {
                // Each pass pushes a nested frame that is ended by a Background-priority callback,
                // so queued work of higher priority (layout, render, input, await continuations)
                // runs first.
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                    new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), frame);
                Dispatcher.PushFrame(frame);
                // The short sleep keeps the loop from spinning while background work finishes.
                Thread.Sleep(15);
            }
            // The condition is checked once more here so that one that became true on the last
            // pass still counts.
            if (!done()) throw new Exception("Timed out waiting in UI test");
        }
        /// <summary>
        /// Depth-first walk over the logical tree only, stopping at the first match; parts built
        /// only by templates are not reached.
        /// </summary>
        static bool Find(object o, Func<object, bool> match)
        {
            if (o == null) return false;
            // Children that are not DependencyObjects, such as string content, are still offered
            // to match but are not descended into.
            if (match(o)) return true;
            var d = o as DependencyObject;
            if (d == null) return false;
            foreach (object child in LogicalTreeHelper.GetChildren(d)) if (Find(child, match)) return true;
            return false;
        }
        static bool HasText(object root, string text)
        {
            return Find(root, o => o is TextBlock && ((TextBlock)o).Text == text);
        }
        static bool HasTip(object root, string tip)
        {
            // Equals(object, object) matches only when the ToolTip is a string equal to tip, not a
            // control holding that text.
            return Find(root, o => o is FrameworkElement && Equals(((FrameworkElement)o).ToolTip, tip));
        }
        static void StartProcess(ProcessStartInfo psi)
        {
            Process.Start(psi);
        }
        // กำลังโอนเกม/เผยแพร่ตัวเรียกหน้าเล่นอยู่ — ห้ามพาไปหน้าอื่น
        bool NavigationLocked() { return transferGame != null || publishingLauncher; }
        void ApplyDarkFrameHandler(object sender, EventArgs e)
        {
            ApplyDarkFrame();
        }

        static readonly System.Globalization.CultureInfo Th = new System.Globalization.CultureInfo("th-TH");

        static readonly Brush LiveRed = Ui.B("#FF1429");   // แดงสดแบบ แอปไลฟ์
        static readonly Brush LiveGame = Ui.B("#FF8A00");  // ส้มสด — หมวดเกม (≠ ส้มของเรา)
        static readonly Brush LiveMuted = Ui.B("#BDBDBD");
        static readonly Brush LiveDivider = Ui.B("#2e2e2e");
        static readonly Brush Orange = Ui.Orange, White = Ui.White, Muted = Ui.Muted, Line = Ui.Line;

        class PayUi
        {
            public string Plan;              // ใครคือเจ้าของหน้าจ่าย — ต่อให้เปิดแผนเดิมซ้ำก็รู้จัก
            public Window W;
            public TextBlock Status, Countdown, TestNote;
            public Image Qr;
            public Button OpenWeb;
            public PaymentStart Start;
            public bool Done, Closed;
        }

        // โหลดภาพรวม + รายการชำระเงินล่าสุด ของหน้าหลังบ้าน
        async void LoadAdminOverview()
        {
            // The flag stops overlapping loads; a call made while one is running is dropped.
            if (adminLoading || online == null || !IsAdmin) return;
            adminLoading = true;
            adminError = null;
            // The session and connection are captured before awaiting, so both requests use the
            // values from when the load began.
            var s = user.Session; var on = online;
            try
            {
                var overview = await Task.Run(() => on.Overview(s));
                // Payments are fetched only after the overview succeeds; if either call throws,
                // the earlier overview and payments are kept.
                var payments = await Task.Run(() => on.Payments(s, 30));
                adminOverview = overview;
                adminPayments = payments;
            }
            catch (AuthException e) { adminError = e.Message; }
            catch (Exception e) { adminError = "โหลดข้อมูลไม่สำเร็จ: " + e.Message; }
            finally { adminLoading = false; }
            // The page is redrawn only if the user is still on the admin page when the load ends.
            if (page == AdminPageName) Render();
        }
        async void LoadAdminUsers()
        {
            if (adminUsersLoading || online == null || !IsAdmin) return;
            adminUsersLoading = true;
            adminUsersError = null;
            // The query is captured now, so later typing does not change the search already in
            // flight.
            var s = user.Session; var on = online; var q = adminQuery;
            try
            {
                adminUsers = await Task.Run(() => on.Users(s, q, 100));
            }
            catch (AuthException e) { adminUsersError = e.Message; }
            catch (Exception e) { adminUsersError = "ค้นหาไม่สำเร็จ: " + e.Message; }
            finally { adminUsersLoading = false; }
            if (page == AdminPageName) Render();
        }
        void DrawAdminSearch(StackPanel col)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var box = new TextBox
            {
                Height = 40, VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.Black, Foreground = White, BorderBrush = Line, FontSize = 15,
                ToolTip = "ค้นหาด้วยอีเมลหรือชื่อที่แสดง (บนสุด = ล่าสุด)"
            };
            if (!string.IsNullOrEmpty(adminQuery)) box.Text = adminQuery;
            // Enter and the search button do the same thing: they clear the list so Render shows
            // the loading state, then start the load.
            box.KeyDown += (o, e) => { if (e.Key == Key.Return) { adminQuery = box.Text.Trim(); adminUsers = null; LoadAdminUsers(); Render(); } };
            row.Children.Add(box);
            var go = Btn("ค้นหา", () => { adminQuery = box.Text.Trim(); adminUsers = null; LoadAdminUsers(); Render(); }, true);
            go.Width = 110; go.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(go, 1); row.Children.Add(go);
            col.Children.Add(row);
        }

        // มอบสมาชิก n วัน (สูงสุด 366) ให้ 1 บัญชีจากหน้าหลังบ้าน
        async void AdminGrantUser(AdminUser u, int days)
        {
            // The prompt shows the days as passed in, while the request below caps them at 366;
            // only the upper end is limited.
            if (!Confirm("มอบสมาชิก " + days + " วัน ให้ " + u.Email + "?")) return;
            var s = user.Session; var ds = downloads;
            Notify("กำลังมอบสมาชิก…");
            try
            {
                // until may be null, and UntilText formats whatever comes back.
                DateTime? until = await Task.Run(() => ds.GrantMembership(s, u.Email, Math.Min(366, days), "จากหลังบ้าน"));
                Notify("มอบสมาชิกให้ " + u.Email + " แล้ว • ใช้ได้ถึง " + new MembershipInfo { Until = until }.UntilText);
                RefreshUsersSoon();
            }
            catch (AuthException e) { Notify(StatusText()); Alert(e.Message); }
            catch (Exception e) { Notify(StatusText()); Alert("มอบสมาชิกไม่สำเร็จ: " + e.Message); }
        }
        // แก้สิทธิ์แอดมินของ 1 คน — แอดมิน = สิทธิ์เต็ม (หน้าหลังบ้าน/มอบสมาชิก/เผยแพร่/ดูรายได้)
        async void AdminSetRole(AdminUser u, string role)
        {
            // Any role other than "admin" is shown as removing admin rights.
            string ask = role == "admin"
                ? "ตั้ง " + u.Email + " เป็นแอดมิน?\nแอดมินเปิดหลังบ้าน มอบสมาชิก เผยแพร่เกม และเห็นรายได้ได้ทั้งหมด"
                : "ถอดสิทธิ์แอดมินของ " + u.Email + "?";
            if (!Confirm(ask)) return;
            var s = user.Session; var on = online;
            try
            {
                await Task.Run(() => on.SetRole(s, u.Email, role));
                Notify(role == "admin" ? "ตั้ง " + u.Email + " เป็นแอดมินแล้ว" : "ถอดแอดมินของ " + u.Email + " แล้ว");
                RefreshUsersSoon();
            }
            catch (AuthException e) { Alert(e.Message); }
            catch (Exception e) { Alert("เปลี่ยนสิทธิ์ไม่สำเร็จ: " + e.Message); }
        }
        // เลิกซ่อนบัญชีนี้จากรายการไลฟ์
        async void AdminUnhide(AdminUser u)
        {
            var s = user.Session; var on = online;
            try
            {
                await Task.Run(() => on.HideStreamer(s, u.UserId, false, ""));
                Notify("เลิกซ่อน " + u.Email + " จากรายการไลฟ์แล้ว");
                RefreshUsersSoon();
                // The live list is reloaded so the unhidden streamer appears without waiting for
                // the next refresh.
                LoadLive();
            }
            catch (AuthException e) { Alert(e.Message); }
            catch (Exception e) { Alert("ไม่สำเร็จ: " + e.Message); }
        }

        async void LoadLive()
        {
            // When offline, the page is drawn at once so it reports the connection problem instead
            // of an empty live list.
            if (!LiveOnline) { DrawLive(); return; }    // "ไม่ใช่ 'ไม่มีใครไลฟ์'" — ต้องบอกว่าเชื่อมไม่ได้
            if (liveLoading) return;
            liveLoading = true;
            // Only the first load draws early; later reloads keep showing the old list until new
            // data arrives.
            if (liveList == null) DrawLive();           // เพิ่งเข้าหน้า → โชว์ "กำลังเช็ค…"
            var s = user.Session; var on = online;
            try
            {
                liveList = await Task.Run(() => on.LiveNow(s));
                // The error is cleared only on success; after a failure the previous list stays
                // and the error is shown with it.
                liveError = null;
            }
            catch (AuthException e) { liveError = e.Message; }
            catch (Exception e) { liveError = "โหลดรายการไลฟ์ไม่สำเร็จ: " + e.Message; }
            finally { liveLoading = false; }
            DrawLive();
        }
        Grid LiveRow(LiveStreamer x)
        {
            // Follow state is read once when the row is built; the button label changes only when
            // the row is rebuilt.
            bool followed = Follows(x.UserId);
            var g = new Grid { Background = Brushes.Transparent, Cursor = Cursors.Hand };
            g.MouseEnter += (o, e) => g.Background = Ui.B("#161616");
            g.MouseLeave += (o, e) => g.Background = Brushes.Transparent;
            // Clicks that start inside a button are ignored, so Follow or Hide do not also open
            // the stream.
            g.MouseLeftButtonUp += (o, e) => { if (e.OriginalSource is FrameworkElement && IsInsideButton((DependencyObject)e.OriginalSource)) return; OpenLive(x); };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var mid = new StackPanel { Margin = new Thickness(0, 12, 16, 12) };
            var handleRow = new StackPanel { Orientation = Orientation.Horizontal };
            var handle = new TextBlock { Text = x.Handle, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = White, VerticalAlignment = VerticalAlignment.Center };
            handleRow.Children.Add(handle);
            handleRow.Children.Add(Txt("  " + GameName(x.GameId), 16, Ui.B("#FFC45E")));
            handleRow.Children.Add(Ui.Soon("ส้ม = หมวดเกม — แยกจากสีของเรา"));
            mid.Children.Add(handleRow);
            mid.Children.Add(Txt(x.Title == "" ? "กำลังไลฟ์" : x.Title, 14, LiveMuted));
            // Zero viewers is shown as "just started" rather than as a count of 0.
            string viewers = x.Viewers == 0 ? "เพิ่งเริ่ม" : x.Viewers + " คนกำลังดู";
            // Any platform other than "FB" gets the YouTube text; the separator is left out when
            // Since is empty.
            string live = x.Platform == "FB"
                ? "ไลฟ์บน Facebook • " + viewers + (x.Since == "" ? "" : " • ") + x.Since
                : "ไลฟ์บน YouTube • ยังไม่เล่นในแอป (เอาโค้ดไปแลก แล้วกดเล่น = เรียก Media Foundation ของ Windows)";
            mid.Children.Add(Txt(live, 12, LiveMuted, new Thickness(0, 4, 0, 0)));
            Grid.SetColumn(mid, 0); g.Children.Add(mid);
            var acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            var follow = new Button
            {
                Content = followed ? "✓ ติดตาม" : "+ ติดตาม",
                Style = (Style)(followed ? FindResource("GhostButton") : FindResource("PrimaryButton")),
                Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 6, 0), Width = 110
            };
            follow.Click += (o, e) => { e.Handled = true; ToggleFollow(x); };
            acts.Children.Add(follow);
            if (IsAdmin)
            {
                var hide = new Button
                {
                    Content = "ซ่อน", ToolTip = "ถอดออกจากรายการนี้ + ตัดถาวร ตราบที่บัญชีนี้ยังสตรีม",
                    Style = (Style)FindResource("GhostButton"), Padding = new Thickness(12, 6, 12, 6),
                    FontSize = 12, MaxWidth = 30, VerticalAlignment = VerticalAlignment.Center
                };
                hide.Click += (o, e) => { e.Handled = true; HideStreamer(x); };
                acts.Children.Add(hide);
            }
            Grid.SetColumn(acts, 1); g.Children.Add(acts);
            return g;
        }
    }
}
