/*
 * Builds the admin back-office page of the main window and includes small UI-test helpers. The
 * page has three tabs: overview figures with recent payments, a user search with membership, role
 * and live-visibility actions, and server games with launch-ticket and launcher tools. Each load
 * captures the session and service first, runs the network call on the thread pool with Task.Run,
 * and keeps its loading and error flags on the UI thread. When a load finishes, the page is
 * redrawn only if it is still the admin page. User actions confirm where needed, call the service,
 * report through Notify or Alert, and then reload the user list.
 */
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
            // Pumps the dispatcher until the condition holds. Each pass pushes a nested frame that
            // exits when a Background-priority callback runs, so queued work of higher priority
            // (layout, input, async continuations) is processed first, then sleeps 15 ms before
            // checking again.
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < timeoutMs)
            {
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                    new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), frame);
                Dispatcher.PushFrame(frame);
                Thread.Sleep(15);
            }
            // The condition is checked once more after the loop, so one that turns true in the
            // final pass is not reported as a timeout.
            if (!done()) throw new Exception("Timed out waiting in UI test");
        }
        /// <summary>
        /// Depth-first search over the logical tree that stops at the first match. Children that
        /// are not DependencyObjects, such as plain string content, are still tested by match but
        /// are not descended into.
        /// </summary>
        static bool Find(object o, Func<object, bool> match)
        {
            if (o == null) return false;
            if (match(o)) return true;
            var d = o as DependencyObject;
            if (d == null) return false;
            foreach (object child in LogicalTreeHelper.GetChildren(d)) if (Find(child, match)) return true;
            return false;
        }
        static bool HasText(object root, string text)
        {
            // string.Contains is an ordinal, case-sensitive substring test, so a partial text such
            // as one word of a label is enough to match.
            return Find(root, o => o is TextBlock && ((TextBlock)o).Text.Contains(text));
        }
        static bool HasTip(object root, string tip)
        {
            // object.Equals means only a ToolTip that is a string equal to tip matches; a ToolTip
            // set to a control or other object never does.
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

        /// <summary>
        /// The th-TH culture uses the Thai Buddhist calendar by default, so "yyyy" in payment dates
        /// prints the Buddhist-era year, 543 above the Gregorian year, with Thai month names.
        /// </summary>
        static readonly System.Globalization.CultureInfo Th = new System.Globalization.CultureInfo("th-TH");

        static readonly Brush LiveRed = Ui.B("#FF1429");   // แดงสดแบบ แอปไลฟ์
        static readonly Brush LiveGame = Ui.B("#FF8A00");  // ส้มสด — หมวดเกม (≠ ส้มของเรา)
        static readonly Brush LiveMuted = Ui.B("#BDBDBD");
        static readonly Brush LiveDivider = Ui.B("#2e2e2e");
        static readonly Brush Orange = Ui.Orange, White = Ui.White, Muted = Ui.Muted, Line = Ui.Line;

        /// <summary>
        /// Carries the state of one payment window together: its window, status, countdown and note
        /// texts, QR image, open-web button, the PaymentStart data and the Done/Closed flags.
        /// </summary>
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
            // Drops the call if a load is already running, the app is offline, or the user is not
            // an admin. Session and service are copied to locals so the background calls use the
            // values from the start of the load.
            if (adminLoading || online == null || !IsAdmin) return;
            adminLoading = true;
            adminError = null;
            var s = user.Session; var on = online;
            try
            {
                // The two calls run one after the other, with payments limited to 30 entries. Both
                // fields are assigned only after both succeed, so a failed payments call leaves
                // the previous overview in place and sets adminError.
                var overview = await Task.Run(() => on.Overview(s));
                var payments = await Task.Run(() => on.Payments(s, 30));
                adminOverview = overview;
                adminPayments = payments;
            }
            catch (AuthException e) { adminError = e.Message; }
            catch (Exception e) { adminError = "โหลดข้อมูลไม่สำเร็จ: " + e.Message; }
            finally { adminLoading = false; }
            // The finally block has already cleared adminLoading by this point, so the redraw does
            // not show the loading text again. A redraw after an error does not restart the load,
            // because AdminPage only loads when adminError is null.
            if (page == AdminPageName) Render();
        }
        async void LoadAdminUsers()
        {
            if (adminUsersLoading || online == null || !IsAdmin) return;
            adminUsersLoading = true;
            adminUsersError = null;
            // The query is captured here so that the check after the await can tell whether a
            // newer search was typed while this one ran.
            var s = user.Session; var on = online; var q = adminQuery;
            try
            {
                // At most 100 users are returned for the query.
                adminUsers = await Task.Run(() => on.Users(s, q, 100));
            }
            catch (AuthException e) { adminUsersError = e.Message; }
            catch (Exception e) { adminUsersError = "ค้นหาไม่สำเร็จ: " + e.Message; }
            finally { adminUsersLoading = false; }
            // A search started while this one ran was dropped above: run it now in place of these
            // results.
            if (q != adminQuery) { adminUsers = null; LoadAdminUsers(); }
            // After a restarted search, adminUsers is null again, so this redraw shows the loading
            // text until the newer search finishes.
            if (page == AdminPageName) Render();
        }
        // หน้าหลังบ้าน (แอดมินออนไลน์เท่านั้น): ภาพรวม / ผู้ใช้และสมาชิก / เกมและอัปเดต
        void AdminPage()
        {
            // Anyone else who reaches the page goes back to the home page.
            if (!IsAdmin) { Go("หน้าแรก"); return; }
            content.Children.Add(T("หลังบ้าน", 30, null, true));
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 18) };
            foreach (var name in new[] { "ภาพรวม", "ผู้ใช้และสมาชิก", "เกมและอัปเดต" })
            {
                string tab = name;
                // The click stores the tab name in adminTab and redraws. The third argument tells
                // Btn whether this button is the active tab.
                var b = Btn(tab, () => { adminTab = tab; Render(); }, tab == adminTab);
                b.Margin = new Thickness(0, 0, 10, 0);
                tabs.Children.Add(b);
            }
            content.Children.Add(tabs);
            var p = new StackPanel { MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
            content.Children.Add(p);
            // Any adminTab value other than the two names below, including its initial value,
            // falls through to the overview tab.
            if (adminTab == "ผู้ใช้และสมาชิก")
            {
                AdminMembershipTools(p);
                Rule(p);
                p.Children.Add(T("ผู้ใช้", 23, null, true));
                DrawAdminSearch(p);
                // Loads only when there is no list, no load running and no error, so redraws never
                // retry after a failure. A new search calls LoadAdminUsers directly, which clears
                // the error.
                if (adminUsers == null && !adminUsersLoading && adminUsersError == null) LoadAdminUsers();
                if (adminUsersError != null) p.Children.Add(T(adminUsersError, 15, Ui.ErrorText));
                else if (adminUsers == null) p.Children.Add(T("กำลังโหลดรายชื่อผู้ใช้…", 15, Muted));
                else foreach (var u in adminUsers) p.Children.Add(AdminUserRow(u));
            }
            else if (adminTab == "เกมและอัปเดต")
            {
                p.Children.Add(T("เกมบนเซิร์ฟเวอร์", 23, null, true));
                // Follows the same rule for releases: it starts a load only when nothing is
                // loaded, loading or failed.
                if (releases == null && !releasesLoading && releasesError == null) LoadReleasesAsync(false);
                if (releasesError != null) p.Children.Add(T(releasesError, 15, Ui.ErrorText));
                else if (releases == null) p.Children.Add(T("กำลังตรวจรายการเกมบนเซิร์ฟเวอร์…", 15, Muted));
                else foreach (var r in releases) p.Children.Add(ReleaseRow(r));
                Rule(p);
                p.Children.Add(T("ระบบตั๋วเปิดเกม", 23, null, true));
                var keys = Btn("เตรียมระบบตั๋ว / ดูกุญแจสาธารณะ", ShowLaunchKeySetup, false, "shield");
                keys.Margin = new Thickness(0, 12, 0, 0);
                keys.HorizontalAlignment = HorizontalAlignment.Left;
                p.Children.Add(keys);
                AdminLauncherTools(p);
            }
            else
            {
                // Triggers the first overview load. The retry button below calls LoadAdminOverview
                // directly; that call clears adminError and redraws when it finishes.
                if (adminOverview == null && !adminLoading && adminError == null) LoadAdminOverview();
                if (adminError != null)
                {
                    p.Children.Add(T(adminError, 15, Ui.ErrorText));
                    var retry = Btn("ลองอีกครั้ง", LoadAdminOverview, false, "refresh");
                    retry.Margin = new Thickness(0, 12, 0, 0);
                    retry.HorizontalAlignment = HorizontalAlignment.Left;
                    p.Children.Add(retry);
                    return;
                }
                if (adminOverview == null) { p.Children.Add(T("กำลังโหลดข้อมูลหลังบ้าน…", 15, Muted)); return; }
                var o = adminOverview;
                var stats = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
                // Amounts arrive in satang and are divided by 100m to get baht, so a RevenueMonth
                // of 12990 is shown through Money as 129.90. The eight cells fill the four-column
                // grid in two rows.
                foreach (var kv in new[] {
                    new[] { "รายได้เดือนนี้", Money(o.RevenueMonth / 100m) }, new[] { "รายได้ทั้งหมด", Money(o.RevenueTotal / 100m) },
                    new[] { "ชำระเดือนนี้", o.PaidMonth + " รายการ" }, new[] { "รอชำระตอนนี้", o.PendingNow + " รายการ" },
                    new[] { "สมาชิกที่ใช้งานอยู่", o.MembersActive + " คน" }, new[] { "ผู้ใช้ทั้งหมด", o.UsersTotal + " คน" },
                    new[] { "ผู้ใช้ใหม่เดือนนี้", o.UsersMonth + " คน" }, new[] { "แอดมิน / กำลังไลฟ์", o.Admins + " / " + o.LiveNow } })
                {
                    var cell = new StackPanel { Margin = new Thickness(16, 12, 16, 12) };
                    cell.Children.Add(T(kv[0], 13, Muted));
                    cell.Children.Add(T(kv[1], 22, Orange, true));
                    var box = Box(cell, null, 12);
                    box.Margin = new Thickness(0, 0, 10, 10);
                    stats.Children.Add(box);
                }
                p.Children.Add(stats);
                var head = T("การชำระเงินล่าสุด", 23, null, true);
                head.Margin = new Thickness(0, 14, 0, 8);
                p.Children.Add(head);
                if (adminPayments == null || adminPayments.Count == 0) p.Children.Add(T("ยังไม่มีรายการชำระเงิน", 15, Muted));
                else foreach (var x in adminPayments)
                {
                    var row = new Grid { Margin = new Thickness(16, 10, 16, 10) };
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var who = new StackPanel();
                    who.Children.Add(T(x.Email, 15, null, true));
                    // The payment time is converted to local time and formatted in Thai. A payment
                    // without CreatedAt shows "-".
                    who.Children.Add(T(Money(x.AmountSatang / 100m) + " • " + x.Days + " วัน • " + (x.CreatedAt.HasValue ? x.CreatedAt.Value.ToLocalTime().ToString("d MMM yyyy HH:mm", Th) : "-"), 13, Muted));
                    row.Children.Add(who);
                    // A null status becomes an empty string so the comparisons do not throw.
                    // Succeeded, pending and failed get Thai labels, and any other value is shown
                    // exactly as the server sent it. Only succeeded uses the OK colour.
                    string st = (x.Status ?? "").ToLowerInvariant();
                    var status = T(st == "succeeded" ? "ชำระแล้ว" : st == "pending" ? "รอชำระ" : st == "failed" ? "ไม่สำเร็จ" : x.Status, 14, st == "succeeded" ? Ui.OkText : Muted, true);
                    Grid.SetColumn(status, 1);
                    row.Children.Add(status);
                    var box = Box(row, null, 10);
                    box.Margin = new Thickness(0, 0, 0, 8);
                    p.Children.Add(box);
                }
            }
        }

        FrameworkElement AdminUserRow(AdminUser u)
        {
            var row = new Grid { Margin = new Thickness(16, 12, 16, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel();
            info.Children.Add(T(u.Email, 16, null, true));
            info.Children.Add(T(u.DisplayName + " • ID " + u.AccountNo + (u.IsAdmin ? " • แอดมิน" : ""), 13, Muted));
            // Reuses MembershipInfo.UntilText so the end date is written the same way as
            // elsewhere. Users with no MemberUntil are shown as not yet members.
            info.Children.Add(T(u.MemberUntil.HasValue ? "สมาชิกถึง " + new MembershipInfo { Until = u.MemberUntil }.UntilText : "ยังไม่เป็นสมาชิก", 13, u.MemberUntil.HasValue ? Ui.OkText : Muted));
            if (u.LiveHidden) info.Children.Add(T("ถูกซ่อนจากรายการไลฟ์", 13, Ui.ErrorText));
            row.Children.Add(info);
            var acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            acts.Children.Add(Btn("+30 วัน", () => AdminGrantUser(u, 30), false, "star"));
            // The target role is chosen from IsAdmin as it was when the row was drawn: an admin
            // gets "user" and anyone else gets "admin".
            var role = Btn(u.IsAdmin ? "ถอดแอดมิน" : "ตั้งเป็นแอดมิน", () => AdminSetRole(u, u.IsAdmin ? "user" : "admin"), false, "shield");
            role.Margin = new Thickness(8, 0, 0, 0);
            acts.Children.Add(role);
            // The unhide button appears only for accounts currently hidden from the live list.
            if (u.LiveHidden)
            {
                var unhide = Btn("เลิกซ่อนไลฟ์", () => AdminUnhide(u), false, "refresh");
                unhide.Margin = new Thickness(8, 0, 0, 0);
                acts.Children.Add(unhide);
            }
            Grid.SetColumn(acts, 1);
            row.Children.Add(acts);
            var box = Box(row, null, 12);
            box.Margin = new Thickness(0, 10, 0, 0);
            return box;
        }

        // หลังมอบสมาชิก / เปลี่ยนสิทธิ์ / เลิกซ่อน — โหลดรายชื่อผู้ใช้ใหม่
        void RefreshUsersSoon()
        {
            // Just starts a user reload. If a load is already running with the same query, the
            // guard in LoadAdminUsers ignores this call.
            LoadAdminUsers();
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
            // Pressing Return does the same as the search button. The query is trimmed, the list
            // is cleared, and a load is started before Render, so the redraw shows the loading
            // text.
            box.KeyDown += (o, e) => { if (e.Key == System.Windows.Input.Key.Return) { adminQuery = box.Text.Trim(); adminUsers = null; LoadAdminUsers(); Render(); } };
            row.Children.Add(box);
            var go = Btn("ค้นหา", () => { adminQuery = box.Text.Trim(); adminUsers = null; LoadAdminUsers(); Render(); }, true);
            go.Width = 110; go.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(go, 1); row.Children.Add(go);
            col.Children.Add(row);
        }

        // มอบสมาชิก n วัน (สูงสุด 366) ให้ 1 บัญชีจากหน้าหลังบ้าน
        async void AdminGrantUser(AdminUser u, int days)
        {
            // The grant is confirmed before anything is sent.
            if (!Confirm("มอบสมาชิก " + days + " วัน ให้ " + u.Email + "?")) return;
            var s = user.Session; var ds = downloads;
            Notify("กำลังมอบสมาชิก…");
            try
            {
                // The grant goes through the downloads service rather than online, with days
                // capped at 366. The returned end date is shown in the notice.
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
            string ask = role == "admin"
                ? "ตั้ง " + u.Email + " เป็นแอดมิน?\nแอดมินเปิดหลังบ้าน มอบสมาชิก เผยแพร่เกม และเห็นรายได้ได้ทั้งหมด"
                : "ถอดสิทธิ์แอดมินของ " + u.Email + "?";
            if (!Confirm(ask)) return;
            var s = user.Session; var on = online;
            try
            {
                // The role is sent by email address as the string "admin" or "user".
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
                // Unhiding needs no confirmation and sends hidden=false with an empty reason,
                // keyed by UserId rather than email.
                await Task.Run(() => on.HideStreamer(s, u.UserId, false, ""));
                Notify("เลิกซ่อน " + u.Email + " จากรายการไลฟ์แล้ว");
                RefreshUsersSoon();
                // Reloads both the user list and the live list, because the account should
                // reappear among live streamers.
                LoadLive();
            }
            catch (AuthException e) { Alert(e.Message); }
            catch (Exception e) { Alert("ไม่สำเร็จ: " + e.Message); }
        }

        async void LoadLive()
        {
            if (!LiveOnline) { DrawLive(); return; }    // "ไม่ใช่ 'ไม่มีใครไลฟ์'" — ต้องบอกว่าเชื่อมไม่ได้
            // Only one live load runs at a time; a call made during a load is dropped.
            if (liveLoading) return;
            liveLoading = true;
            // The placeholder is drawn only before the first result, so a refresh keeps the
            // current list on screen until new data arrives.
            if (liveList == null) DrawLive();           // เพิ่งเข้าหน้า → โชว์ "กำลังเช็ค…"
            var s = user.Session; var on = online;
            try
            {
                liveList = await Task.Run(() => on.LiveNow(s));
                // The error is cleared only on success. A failure keeps the older liveList, so
                // DrawLive can show the previous list together with the error.
                liveError = null;
            }
            catch (AuthException e) { liveError = e.Message; }
            catch (Exception e) { liveError = "โหลดรายการไลฟ์ไม่สำเร็จ: " + e.Message; }
            finally { liveLoading = false; }
            // Draws after every load, whether it succeeded or failed, so the live view always
            // shows the newest result or error.
            DrawLive();
        }
    }
}
