/*
 * Drives MainWindow through scripted scenarios in one process. Each passed group appends a "PASS:"
 * line to the caller's list, and the first failed check throws, so the list holds only the groups
 * that passed before the failure. UiTest swaps in two sample games and checks search, filters,
 * cart, navigation, media paths and an optional launch, then saves a screenshot. It then runs the
 * account, downloads and membership scenarios in that fixed order, and each one reuses the window
 * state the earlier ones left behind. Checks re-render with Go or Render, call UpdateLayout and
 * search the visual tree with HasText or HasTip, while background work is awaited with WaitUntil
 * and a millisecond limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObvoRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// dir is the scratch folder for the screenshots, the optional launch files and the
        /// per-scenario roots. Because data is replaced below, whatever store data the window held
        /// is gone for the rest of the run.
        /// </summary>
        public void UiTest(string dir, System.Collections.Generic.List<string> results)
        {
            // Set before data is replaced and before any page is rendered, so every later step
            // runs with the flag on.
            uiTesting = true;
            // A new StoreData replaces the window's data, and the filter counts below assume the
            // two games added next are the only games in it.
            data = new StoreData();
            // Only this game is a favorite and only this game has an Executable set, so the
            // favorites and library checks each expect exactly one match. Nothing here creates
            // missing.exe.
            data.Games.Add(new Game { Title = "เกมทดสอบภาษาไทย", Category = "ผจญภัย", Price = 199, Favorite = true, Executable = System.IO.Path.Combine(dir, "missing.exe") });
            // This game has a Latin title, a category of its own and no Executable. Each query
            // below is chosen to match exactly one of the two games.
            data.Games.Add(new Game { Title = "Second Game", Category = "แข่งรถ", Price = 0 });
            // The Thai fragment occurs only in the first title.
            query = "ภาษาไทย";
            if (Filtered().Count != 1) throw new Exception("Thai search failed");
            // "SECOND" matches only "Second Game", so a count of 1 requires a case-insensitive
            // comparison.
            query = "SECOND";
            if (Filtered().Count != 1) throw new Exception("Case-insensitive search failed");
            // This text is the second game's category and appears in neither title, so a hit
            // proves category matching.
            query = "แข่งรถ";
            if (Filtered().Count != 1) throw new Exception("Category search failed");
            // The query is cleared so the page filters below see both games again.
            query = "";
            results.Add("PASS: Thai, case-insensitive title and category search");
            page = "รายการโปรด";
            if (Filtered().Count != 1) throw new Exception("Favorite filter failed");
            page = "คลังเกม";
            if (Filtered().Count != 1) throw new Exception("Library filter failed");
            results.Add("PASS: favorites and local executable library filters");
            // The page is set back before AddCart so the cart check runs on a plain store page.
            page = "ร้านค้า";
            AddCart(data.Games[0]);
            // The cart is checked both in memory and as re-read from dataFile, so AddCart must
            // have written the file by the time it returns. At this point no user context has been
            // set by the test.
            if (data.Cart.Count != 1 || Storage.Load(dataFile).Cart.Count != 1) throw new Exception("Add-to-cart failed");
            results.Add("PASS: cart mutation and persistence");
            foreach (string section in new[] { "หน้าแรก", "ร้านค้า", "คลังเกม", "รายการโปรด", "ดาวน์โหลด", "การตั้งค่า" })
            {
                // Go builds the section into content, and UpdateLayout forces a layout pass now,
                // so errors in measuring or arranging the view surface inside this loop.
                Go(section);
                UpdateLayout();
                if (content.Children.Count == 0) throw new Exception("Empty rendered view: " + section);
            }
            results.Add("PASS: six navigation views construct and lay out");
            // The two Go calls create the history entries: back (-1) from the store must land on
            // home, and forward (+1) must return to the store.
            Go("หน้าแรก");
            Go("ร้านค้า");
            NavigateHistory(-1);
            if (page != "หน้าแรก") throw new Exception("Back failed");
            NavigateHistory(1);
            if (page != "ร้านค้า") throw new Exception("Forward failed");
            results.Add("PASS: back and forward navigation");
            string mediaDir = System.IO.Path.Combine(baseDir, "Data", "Media");
            // FullFile must resolve a relative path against baseDir. For example,
            // Data\Media\image.png must become baseDir\Data\Media\image.png, and since this is a
            // plain string comparison the separators and casing must match exactly.
            if (FullFile(System.IO.Path.Combine("Data", "Media", "image.png")) != System.IO.Path.Combine(mediaDir, "image.png")) throw new Exception("Media resolution failed");
            results.Add("PASS: portable relative media resolution");
            string testExe = System.IO.Path.Combine(dir, "launch-target.exe");
            // This block runs only when the caller placed launch-target.exe in dir; otherwise it
            // is skipped and no PASS line is added.
            if (System.IO.File.Exists(testExe))
            {
                // Game 0's Executable is repointed from the nonexistent file to the provided
                // program before launching.
                Game g = data.Games[0]; g.Executable = testExe; Launch(g);
                string marker = System.IO.Path.Combine(dir, "launch-marker.txt");
                // Polls up to 150 × 20 ms, about 3 seconds, for the marker file that the launched
                // program is expected to create.
                for (int i = 0; i < 150 && !System.IO.File.Exists(marker); i++) System.Threading.Thread.Sleep(20);
                // Besides the marker, Launch must have stamped LastPlayed on the game.
                if (!System.IO.File.Exists(marker) || string.IsNullOrWhiteSpace(g.LastPlayed)) throw new Exception("Game executable launch failed");
                results.Add("PASS: play action launches controlled test EXE and records last played");
            }
            Go("หน้าแรก");
            UpdateLayout();
            // The size is the window's ActualWidth and ActualHeight truncated to whole pixels. At
            // 96 DPI one pixel equals one device-independent unit, so the image matches the
            // on-screen layout size.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            // File.Create replaces any ui-test.png left over from an earlier run.
            using (var output = System.IO.File.Create(System.IO.Path.Combine(dir, "ui-test.png"))) encoder.Save(output);
            // The order matters: the account scenario uses Games[0] and Games[1] from above, the
            // downloads scenario adds a "uigame" entry to data.Games, and the membership scenario
            // adds and then removes its own game.
            AccountUiTest(dir, results);
            DownloadsUiTest(dir, results);
            MembershipUiTest(dir, results);
        }

        /// <summary>
        /// Switches user through five contexts (online member, online admin, offline guest, offline
        /// remembered admin, local only). Each switch is followed by UpdateProfile and a Go, so
        /// both the profile panel and the page are rebuilt for the new context. The scenario ends
        /// in LocalOnly.
        /// </summary>
        void AccountUiTest(string dir, List<string> results)
        {
            // These sessions are built in memory with no server. Role "admin" versus "user" is
            // what the later checks expect to gate catalog tools, and AccountNo is expected in the
            // profile as "ID: " plus the number.
            var admin = new AuthSession { UserId = "ui-admin", Email = "admin@example.com", DisplayName = "แอดมินทดสอบ", AccountNo = "20000001", Role = "admin" };
            var member = new AuthSession { UserId = "ui-user", Email = "user@example.com", DisplayName = "ผู้ใช้ทดสอบ", AccountNo = "20000002", Role = "user" };
            // Non-admin (online): usable, but no catalog management and an ID shown.
            user = UserContext.Online(member);
            // The profile is refreshed before navigating so that both panels reflect the same
            // user.
            UpdateProfile();
            Go("หน้าแรก");
            UpdateLayout();
            // The add control is found by its text and the edit control by its tooltip, so HasTip
            // is needed for the second check.
            if (HasText(content, "เพิ่มเกม") || HasTip(content, "แก้ไขข้อมูลเกม")) throw new Exception("Non-admin sees catalog management");
            if (!HasText(profile, "ID: 20000002") || !HasText(profile, "ผู้ใช้ทดสอบ")) throw new Exception("Profile does not show account name/ID");
            // Suppose the local cart holds 1 item from UiTest. After this AddCart it must still
            // hold 1, and the game must instead appear in CartFor("ui-user"), both in memory and
            // in the saved file.
            int localCart = data.Cart.Count;
            AddCart(data.Games[1]);
            if (!data.CartFor("ui-user").Contains(data.Games[1].Id) || data.Cart.Count != localCart || !Storage.Load(dataFile).CartFor("ui-user").Contains(data.Games[1].Id)) throw new Exception("Per-account cart failed");
            // lastAlert is cleared first so the check only sees the message produced by this call.
            // Editing and importing must both be refused with the admin-only text.
            lastAlert = ""; EditGame(data.Games[0]);
            if (lastAlert.IndexOf("เฉพาะบัญชีแอดมิน", StringComparison.Ordinal) < 0) throw new Exception("Edit guard failed");
            lastAlert = ""; ImportCatalog();
            if (lastAlert.IndexOf("เฉพาะบัญชีแอดมิน", StringComparison.Ordinal) < 0) throw new Exception("Import guard failed");
            Go("การตั้งค่า");
            UpdateLayout();
            // Member settings must lack catalog management but offer sign-out and show the account
            // number.
            if (HasText(content, "จัดการรายการเกม") || !HasText(content, "ออกจากระบบ") || !HasText(content, "20000002")) throw new Exception("Account settings view wrong");
            Ui.SavePng(this, Path.Combine(dir, "ui-test-member-settings.png"));
            Go("ร้านค้า");
            UpdateLayout();
            Ui.SavePng(this, Path.Combine(dir, "ui-test-member.png"));
            results.Add("PASS: online user: no add/edit/import, own cart, name + account ID shown, sign-out offered");
            // Admin (online): add / catalog tools exist.
            user = UserContext.Online(admin);
            UpdateProfile();
            Go("หน้าแรก");
            UpdateLayout();
            // The admin must get the add text, the edit tooltip and the admin label in the
            // profile.
            if (!HasText(content, "เพิ่มเกม") || !HasTip(content, "แก้ไขข้อมูลเกม") || !HasText(profile, "แอดมิน")) throw new Exception("Admin does not see catalog management");
            Go("การตั้งค่า");
            UpdateLayout();
            if (!HasText(content, "จัดการรายการเกม")) throw new Exception("Admin settings missing catalog tools");
            results.Add("PASS: online admin sees add/edit/import tools");
            // Offline guest (unknown): read-only.
            user = UserContext.Offline(null);
            UpdateProfile();
            Go("ร้านค้า");
            UpdateLayout();
            if (HasText(content, "เพิ่มเกม") || !HasText(profile, "ผู้เยี่ยมชม")) throw new Exception("Offline guest view wrong");
            Go("การตั้งค่า");
            UpdateLayout();
            if (!HasText(content, "เข้าสู่ระบบ / สมัครสมาชิก")) throw new Exception("Guest sign-in button missing");
            results.Add("PASS: offline guest is read-only and offered sign-in");
            // Offline but remembered as admin: catalog management stays available.
            user = UserContext.Offline(admin);
            UpdateProfile();
            Go("หน้าแรก");
            UpdateLayout();
            if (!HasText(content, "เพิ่มเกม") || !HasText(profile, "ออฟไลน์")) throw new Exception("Offline remembered admin view wrong");
            results.Add("PASS: offline remembered admin keeps catalog tools and shows offline status");
            // back to local
            user = UserContext.LocalOnly();
            UpdateProfile();
            Go("หน้าแรก");
            UpdateLayout();
            if (!HasText(content, "เพิ่มเกม") && !HasText(content, "เกมแนะนำสำหรับคุณ")) throw new Exception("Local mode view wrong");
        }

        // The game download page and the publish flow against a local test server;
        // games are installed into the Games folder under the test directory.
        void DownloadsUiTest(string dir, List<string> results)
        {
            // The path is made absolute because the installed Executable is later checked with
            // StartsWith(root). Deleting and recreating the folder keeps files from a previous run
            // out of the install checks.
            string root = Path.GetFullPath(Path.Combine(dir, "ui-downloads"));
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(root);
            // Disposing the server at the end of the using block ends the scenario's server.
            using (var server = new FakeSupabase())
            {
                // The server URL is passed for both URL arguments, and the session file lives
                // inside root.
                var login = new LoginService(OnlineConfig.FromValues(server.Url, "sb_publishable_testkey", server.Url), new SessionStore(Path.Combine(root, "session.dat")));
                AuthSession admin = login.SignUp("admin@example.com", "password123", "แอดมิน", false).Session;
                // The role is set on the server and also on the local session object, because that
                // session was returned by SignUp before the role changed.
                server.SetRole("admin@example.com", "admin");
                admin.Role = "admin";
                AuthSession member = login.SignUp("member@example.com", "password123", "สมาชิก", false).Session;
                // Registers one game on the server with price 0, so this scenario involves no
                // payment.
                server.AddGame("uigame", "เกมทดสอบดาวน์โหลด", 0, true);
                byte[] zip;
                using (var memory = new MemoryStream())
                {
                    // leaveOpen true keeps memory usable after the archive is disposed. The
                    // archive must be disposed before ToArray, because the zip directory is
                    // written on dispose.
                    using (var archive = new System.IO.Compression.ZipArchive(memory, System.IO.Compression.ZipArchiveMode.Create, true))
                    {
                        using (var stream = archive.CreateEntry("UiGame.exe").Open()) stream.Write(new byte[] { 0x4D, 0x5A, 1, 2, 3 }, 0, 5);
                        // A nested entry under a Thai folder name, used later to check non-ASCII
                        // install paths.
                        using (var stream = archive.CreateEntry("ข้อมูล/ไฟล์.txt").Open()) { byte[] note = Encoding.UTF8.GetBytes("ทดสอบ"); stream.Write(note, 0, note.Length); }
                    }
                    zip = memory.ToArray();
                }
                // Version 1.0.0, with the executable name matching the first entry written above.
                server.PutRelease("uigame", "1.0.0", zip, "UiGame.exe", null);
                // The window's own services are saved here and restored in the finally block
                // below. The DownloadService is rooted at root, so installs land under root\Games.
                var savedLogin = this.login; var savedDownloads = downloads;
                this.login = login; downloads = new DownloadService(login, root);
                // Clearing releases makes the downloads page fetch a fresh list from this server.
                releases = null; releasesError = null;
                try
                {
                    // member: the page lists the server release
                    user = UserContext.Online(member);
                    UpdateProfile();
                    Go("ดาวน์โหลด");
                    WaitUntil(() => !releasesLoading, 8000);
                    UpdateLayout();
                    // The member must see exactly one release and none of the publish controls.
                    // releasesError is appended to the exception message to explain a failed
                    // fetch.
                    if (releases == null || releases.Count != 1 || !HasText(content, "เกมทดสอบดาวน์โหลด") || HasText(content, "เผยแพร่เกมใหม่") || HasText(content, "เผยแพร่เวอร์ชันใหม่")) throw new Exception("Member downloads view wrong: " + releasesError);
                    // The server's host must not leak onto the page or into the toast.
                    if (HasText(content, "127.0.0.1") || HasText(toast, "127.0.0.1")) throw new Exception("Server address shown on downloads page");
                    results.Add("PASS: downloads page lists server games for a member (no publish tools, no server address)");
                    // member: download (install only, no play)
                    StartDownload(releases[0]);
                    UpdateLayout();
                    // Checked right after StartDownload with no waiting, so transferGame and the
                    // stop control must be set before the transfer finishes.
                    if (transferGame != "uigame" || !HasText(content, "หยุด")) throw new Exception("Transfer progress UI not shown");
                    // transferGame returns to null when the transfer ends; up to 20 seconds are
                    // allowed.
                    WaitUntil(() => transferGame == null, 20000);
                    UpdateLayout();
                    var installed = System.Linq.Enumerable.FirstOrDefault(data.Games, x => x.Id == "uigame");
                    // The new library entry is found by the server game id. Its Executable,
                    // resolved through FullFile, must exist and lie under root (compared
                    // case-insensitively), and the page must show the latest label.
                    if (installed == null || !File.Exists(FullFile(installed.Executable)) || !installed.Executable.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !HasText(content, "ล่าสุดแล้ว")) throw new Exception("Download+install via UI failed: " + lastAlert);
                    if (!File.Exists(Path.Combine(root, "Games", "uigame", "ข้อมูล", "ไฟล์.txt"))) throw new Exception("Thai path not installed");
                    results.Add("PASS: download from the page installs the game, adds it to the library and shows latest");
                    Ui.SavePng(this, Path.Combine(dir, "ui-test-downloads-member.png"));
                    // admin: publish a new version
                    user = UserContext.Online(admin);
                    UpdateProfile();
                    // Render is used instead of Go because the page stays the same and only the
                    // user changed.
                    Render();
                    UpdateLayout();
                    if (!HasText(content, "เผยแพร่เกมใหม่") || !HasText(content, "เผยแพร่เวอร์ชันใหม่")) throw new Exception("Admin publish tools missing");
                    // Publishes version 1.0.1 of the same game, using the installed executable as
                    // the uploaded file and passing the installed library entry.
                    StartPublish("uigame", "เกมทดสอบดาวน์โหลด", 0, "1.0.1", FullFile(installed.Executable), "อัปเดตจากหน้าทดสอบ", installed);
                    WaitUntil(() => transferGame == null, 20000);
                    // The server must now hold 1.0.1 marked Current.
                    if (!server.Releases.Any(x => x.GameId == "uigame" && x.Version == "1.0.1" && x.Current)) throw new Exception("Publish via UI failed: " + lastAlert);
                    WaitUntil(() => releases != null && !releasesLoading, 8000);
                    UpdateLayout();
                    // After the list refreshes, 1.0.1 must be shown and the admin's installed copy
                    // must be marked latest.
                    if (!HasText(content, "1.0.1") || !HasText(content, "ล่าสุดแล้ว")) throw new Exception("Published version not shown as latest on the admin machine");
                    results.Add("PASS: admin publishes a new version from the page; list refreshes and the admin copy is marked latest");
                    Ui.SavePng(this, Path.Combine(dir, "ui-test-downloads-admin.png"));
                    // error state with retry button
                    releasesError = "ข้อความผิดพลาดทดสอบ"; Render(); UpdateLayout();
                    if (!HasText(content, "ลองอีกครั้ง")) throw new Exception("Retry button missing on error");
                    releasesError = null;
                    // offline
                    user = UserContext.Offline(member);
                    UpdateProfile();
                    // There is no WaitUntil here: the offline page shows its notice and reconnect
                    // control without loading anything.
                    Go("ดาวน์โหลด");
                    UpdateLayout();
                    if (!HasText(content, "ดาวน์โหลดจากเซิร์ฟเวอร์ยังใช้ไม่ได้") || !HasText(content, "เชื่อมต่อออนไลน์อีกครั้ง")) throw new Exception("Offline downloads view wrong");
                    results.Add("PASS: error and offline states on the downloads page");
                }
                finally { this.login = savedLogin; downloads = savedDownloads; releases = null; releasesError = null; }
            }
        }

        // Membership: the downloads page shows the 30-day price, the QR payment dialog runs
        // against the fake server, member launch attaches a play ticket, the backend page manages members.
        void MembershipUiTest(string dir, List<string> results)
        {
            // Same setup as the downloads scenario but in its own folder. A third account is
            // signed up only so it can be granted and revoked later.
            string root = Path.GetFullPath(Path.Combine(dir, "ui-membership"));
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(root);
            using (var server = new FakeSupabase())
            {
                var login = new LoginService(OnlineConfig.FromValues(server.Url, "sb_publishable_testkey", server.Url), new SessionStore(Path.Combine(root, "session.dat")));
                AuthSession admin = login.SignUp("admin@example.com", "password123", "แอดมิน", false).Session;
                server.SetRole("admin@example.com", "admin");
                admin.Role = "admin";
                AuthSession player = login.SignUp("player@example.com", "password123", "ผู้เล่น", false).Session;
                login.SignUp("friend@example.com", "password123", "เพื่อน", false);
                // game with a server-issued executable, an install (so the launch applies) and a library entry
                server.AddGame("uipaid", "เกมสมาชิก", 199, true);
                byte[] zip;
                using (var memory = new MemoryStream())
                {
                    using (var archive = new System.IO.Compression.ZipArchive(memory, System.IO.Compression.ZipArchiveMode.Create, true)) { using (var stream = archive.CreateEntry("Paid.exe").Open()) stream.Write(new byte[] { 0x4D, 0x5A }, 0, 2); }
                    zip = memory.ToArray();
                }
                // The release version 1.0.9 matches the marker written below, so the local install
                // agrees with the server.
                server.PutRelease("uipaid", "1.0.9", zip, "Paid.exe", null);
                string installDir = Path.Combine(root, "Games", "uipaid");
                Directory.CreateDirectory(installDir);
                string localExe = Path.Combine(installDir, "Paid.exe");
                File.WriteAllBytes(localExe, new byte[] { 0x4D, 0x5A });
                // Creates the install by hand: the executable and the marker are written directly
                // and no download is run.
                GameInstaller.WriteMarker(installDir, new ReleaseInfo { GameId = "uipaid", Version = "1.0.9", Sha256 = new string('a', 64) });
                // This entry is added to data.Games and removed again in the finally block.
                Game localGame = new Game { Id = "uipaid", Title = "เกมสมาชิก", Price = 199, Executable = localExe };
                data.Games.Add(localGame);
                // These six fields are swapped below and restored in the finally block.
                var savedLogin = this.login; var savedDownloads = downloads; var savedOnline = online; var savedUser = user; var savedStart = startProcess; int savedPoll = payPollMs;
                // Collects every ProcessStartInfo passed to the replacement startProcess.
                var started = new System.Collections.Generic.List<ProcessStartInfo>();
                try
                {
                    this.login = login;
                    downloads = new DownloadService(login, root);
                    online = new StoreOnline(login);
                    // Membership and release caches are cleared so the pages load them from this
                    // server.
                    releases = null; releasesError = null; membership = null; membershipFor = null;
                    // Shortens the payment dialog's polling interval so the paid state is noticed
                    // quickly.
                    payPollMs = 120;
                    // The replacement only records the request, so started.Count shows whether
                    // Launch got as far as starting the game, and the entries expose its FileName
                    // and Arguments.
                    startProcess = info => { started.Add(info); };
                    // non-member: membership unknown then "not a member"
                    user = UserContext.Online(player);
                    UpdateProfile();
                    Go("ดาวน์โหลด");
                    // All three loads must finish before the banner can be checked.
                    WaitUntil(() => !membershipLoading && membership != null && !releasesLoading, 8000);
                    UpdateLayout();
                    // The banner must show the 199 price per 30 days and must not show the server
                    // host. membershipError is appended to explain a failed load.
                    if (membership.IsMember || !HasText(content, "สมัครสมาชิก ฿199.00 / 30 วัน") || HasText(content, "127.0.0.1")) throw new Exception("Non-member banner wrong: " + membershipError);
                    results.Add("PASS: non-member sees the 199 THB / 30-day membership offer on the downloads page");
                    // non-member launch is blocked — no ticket is fetched, the game is not started
                    lastAlert = ""; Launch(localGame);
                    WaitUntil(() => lastAlert != "", 8000);
                    if (started.Count != 0 || lastAlert.IndexOf("สมาชิก", StringComparison.Ordinal) < 0) throw new Exception("Non-member launch not blocked: " + lastAlert);
                    results.Add("PASS: non-member: playing a store game is refused by the server (no ticket, game not started) and membership is offered");
                    // pay dialog: QR shown and waiting for payment
                    SubscribeDialog();
                    // payUi is replaced by every later dialog, so each step keeps its own local
                    // reference.
                    var ui = payUi;
                    // Waits until the payment start result, the QR image and both visible elements
                    // are all present.
                    WaitUntil(() => ui.Start != null && ui.Qr.Source != null && ui.TestNote.Visibility == Visibility.Visible && ui.OpenWeb.Visibility == Visibility.Visible, 8000);
                    if (ui.Start == null || ui.Qr.Source == null || ui.TestNote.Visibility != Visibility.Visible || ui.OpenWeb.Visibility != Visibility.Visible) throw new Exception("QR not shown: " + ui.Status.Text);
                    Thread.Sleep(300); // let the polling task start
                    WaitUntil(() => server.StatusCalls >= 1, 8000); // the dialog polled the (still pending) payment
                    // After at least one poll of the unpaid QR, the dialog must not be done and
                    // membership must not be granted.
                    if (ui.Done || membership == null || membership.IsMember) throw new Exception("Membership granted before payment");
                    Ui.SavePng((FrameworkElement)ui.W.Content, Path.Combine(dir, "ui-test-pay-qr.png"));
                    // pay dialog: paid -> success
                    server.MarkPaid(ui.Start.PaymentId);
                    WaitUntil(() => ui.Status.Text.IndexOf("ชำระเงินสำเร็จ", StringComparison.Ordinal) >= 0, 8000);
                    if (ui.Status.Text.IndexOf("ชำระเงินสำเร็จ", StringComparison.Ordinal) < 0) throw new Exception("Paid state not shown: " + ui.Status.Text);
                    Ui.SavePng((FrameworkElement)ui.W.Content, Path.Combine(dir, "ui-test-pay-done.png"));
                    ui.W.Close();
                    WaitUntil(() => membership != null && membership.IsMember && !membershipLoading, 8000);
                    // The close happens after success, so no cancel may reach the server and
                    // Cancels must stay 0.
                    if (server.Cancels != 0) throw new Exception("Paid QR was cancelled on close");
                    results.Add("PASS: QR payment dialog: waits for the server, shows success only after server confirmation, membership refreshed");
                    // member: page shows membership, download button enabled, launch sends a ticket
                    Go("ดาวน์โหลด");
                    WaitUntil(() => !releasesLoading && releases != null, 8000);
                    UpdateLayout();
                    if (!HasText(content, "สมาชิก ObvoRia • ใช้งานได้") || !HasText(content, "เกมสมาชิก") || !HasText(content, "สำหรับสมาชิก")) throw new Exception("Member downloads view wrong");
                    Ui.SavePng(this, Path.Combine(dir, "ui-test-member-downloads.png"));
                    // Membership is now active, so this launch must reach startProcess exactly
                    // once.
                    Launch(localGame);
                    WaitUntil(() => started.Count == 1, 8000);
                    string arg = started[0].Arguments ?? "";
                    // Arguments falls back to "" when null. It must start with the ticket prefix,
                    // the rest must match Membership.TicketRe, and FileName must equal the local
                    // executable ignoring case.
                    if (!arg.StartsWith("--obvoria-ticket=", StringComparison.Ordinal) || !Membership.TicketRe.IsMatch(arg.Substring("--obvoria-ticket=".Length)) || !string.Equals(started[0].FileName, localExe, StringComparison.OrdinalIgnoreCase)) throw new Exception("Ticket not passed to game: " + arg);
                    results.Add("PASS: member: store game is started with a server-signed play ticket argument");
                    // membership plans shown on the store page; game cards show no price.
                    Go("ร้านค้า");
                    UpdateLayout();
                    // Both plans and the savings line are expected: 12 × 199 = 2,388, and 2,388 −
                    // 1,990 = 398. HasTip on the whole window checks that no cart tooltip appears
                    // anywhere.
                    if (!HasText(content, "สิทธิ์ที่สมาชิกได้รับ") || !HasText(content, "฿199.00") || !HasText(content, "฿1,990") || !HasText(content, "ประหยัด ฿398") || !HasText(content, "ต่ออายุ รายปี") || HasTip(this, "ตะกร้าสินค้า")) throw new Exception("Membership store page wrong");
                    Ui.SavePng(this, Path.Combine(dir, "ui-test-store-membership.png"));
                    Go("หน้าแรก");
                    UpdateLayout();
                    // Game cards on the home page must show neither a price nor a cart button.
                    if (HasText(content, "฿199.00") || HasText(content, "ใส่ตะกร้า") || HasText(content, "เพิ่มลงตะกร้า")) throw new Exception("Game price or cart still shown on game cards");
                    results.Add("PASS: store page = membership plans (monthly ฿199 / yearly ฿1,990, benefits); no cart and no game prices");
                    // member: pay the yearly plan from the store page -> adds 365 days.
                    DateTime untilBefore = membership.Until.Value;
                    SubscribeDialog("yearly");
                    var uiYearly = payUi;
                    // The yearly dialog must show the 1,990.00 amount before it is marked paid.
                    WaitUntil(() => uiYearly.Status.Text.IndexOf("฿1,990.00", StringComparison.Ordinal) >= 0, 8000);
                    if (uiYearly.Status.Text.IndexOf("฿1,990.00", StringComparison.Ordinal) < 0) throw new Exception("Yearly amount not shown: " + uiYearly.Status.Text);
                    server.MarkPaid(uiYearly.Start.PaymentId);
                    WaitUntil(() => uiYearly.Done, 8000);
                    uiYearly.W.Close();
                    // Until is a date. The threshold is more than 60 days later: a 30-day plan
                    // cannot pass, while the yearly plan adds 365 days, so only a yearly extension
                    // satisfies it.
                    WaitUntil(() => membership != null && membership.Until.HasValue && (membership.Until.Value - untilBefore).TotalDays > 60, 8000);
                    results.Add("PASS: yearly plan payment from the store page adds 365 days after server confirmation");
                    // closing the dialog while pending cancels the QR on the server
                    SubscribeDialog();
                    var uiPending = payUi;
                    WaitUntil(() => uiPending.Start != null, 8000);
                    uiPending.W.Close();
                    // Cancels counts over the server's lifetime; the two paid dialogs left it at
                    // 0, so this close must raise it to exactly 1.
                    WaitUntil(() => server.Cancels == 1, 8000);
                    results.Add("PASS: closing the payment dialog before paying cancels that QR on the server");
                    // member settings show validity; the backend stays closed to non-admins
                    Go("การตั้งค่า");
                    UpdateLayout();
                    // Member settings must show the validity date and none of the backend entries.
                    if (!HasText(content, "ใช้ได้ถึง") || HasText(content, "ระบบสมาชิก (แอดมิน)") || HasText(content, "เปิดหลังบ้าน")) throw new Exception("Member settings view wrong");
                    if (HasText(nav, AdminPageName)) throw new Exception("Backend menu shown to a non-admin");
                    Go(AdminPageName);
                    // Navigating straight to the backend page as a non-admin must leave page set
                    // to the home page.
                    if (page != "หน้าแรก") throw new Exception("Non-admin reached the backend page");
                    results.Add("PASS: backend menu hidden from non-admins; opening it directly goes back to the home page");
                    // live panel: the real list from the server (names, game, viewer counts)
                    string adminId = server.UserIdOf("admin@example.com");
                    // A live row for the admin account with Viewers 1234, which the panel must
                    // show as "1.2K".
                    server.LiveRows[adminId] = new FakeSupabase.LiveRow { UserId = adminId, Game = "uipaid", Tiktok = "admin.live", Nick = "แอดมินไลฟ์", Avatar = "", Viewers = 1234, Seen = DateTime.UtcNow };
                    // liveList is cleared so the wait below only passes once LoadLive has produced
                    // a new list.
                    liveList = null;
                    LoadLive();
                    WaitUntil(() => !liveLoading && liveList != null, 8000);
                    UpdateLayout();
                    // The panel header must count one live row, and the row must show its name,
                    // viewer count and badge.
                    if (!HasText(friends, "กำลังไลฟ์ (1)") || !HasText(friends, "แอดมินไลฟ์") || !HasText(friends, "1.2K") || !HasText(friends, "LIVE")) throw new Exception("Live panel wrong");
                    // Before anyone is followed, the follow tab must show its empty-state text.
                    liveFollowTab = true;
                    DrawLive();
                    if (!HasText(friends, "คนที่คุณติดตามยังไม่ได้ไลฟ์")) throw new Exception("Follow tab empty state wrong");
                    // follow the streamer from the follow tab; the row then shows in it
                    var target = liveList[0];
                    ToggleFollow(target);
                    // ToggleFollow completes asynchronously, so the redraw waits until the streamer
                    // shows as followed.
                    WaitUntil(() => target.Following, 8000);
                    DrawLive();
                    if (!HasText(friends, "แอดมินไลฟ์")) throw new Exception("Followed streamer not in follow tab");
                    // Switches back to the full list before the screenshot.
                    liveFollowTab = false;
                    DrawLive();
                    Ui.SavePng(this, Path.Combine(dir, "ui-test-live-panel.png"));
                    results.Add("PASS: live panel: real list from the server (name, game, 1.2K viewers, LIVE badge), follow tab and follow button");

                    // admin: backend access, overview and membership tools
                    user = UserContext.Online(admin);
                    UpdateProfile();
                    Go("การตั้งค่า");
                    WaitUntil(() => !membershipLoading && membership != null, 8000);
                    UpdateLayout();
                    // As admin, the settings page must offer the backend entry and the admin
                    // label, and the nav must list the backend page.
                    if (!HasText(content, "เปิดหลังบ้าน") || !HasText(content, "แอดมินร้าน") || !HasText(nav, AdminPageName)) throw new Exception("Admin backend entry missing");
                    Go(AdminPageName);
                    // The tab's cached result is cleared before Render so the wait below only
                    // passes on a fresh load.
                    adminTab = "ภาพรวม"; adminOverview = null; Render();
                    WaitUntil(() => !adminLoading && adminOverview != null, 8000);
                    UpdateLayout();
                    // 199.00 is expected from the monthly payment confirmed earlier in this
                    // scenario, along with a paid entry in the recent-payments list.
                    if (!HasText(content, "รายได้เดือนนี้") || !HasText(content, "฿199.00") || !HasText(content, "การชำระเงินล่าสุด") || !HasText(content, "ชำระแล้ว")) throw new Exception("Admin overview wrong");
                    Ui.SavePng(this, Path.Combine(dir, "ui-test-admin-overview.png"));
                    // The users tab must list the player account and offer the make-admin control.
                    adminTab = "ผู้ใช้และสมาชิก"; adminUsers = null; Render();
                    WaitUntil(() => !adminUsersLoading && adminUsers != null, 8000);
                    UpdateLayout();
                    if (!HasText(content, "ระบบสมาชิก (แอดมิน)") || !HasText(content, "player@example.com") || !HasText(content, "ตั้งเป็นแอดมิน")) throw new Exception("Admin users tab wrong");
                    Ui.SavePng(this, Path.Combine(dir, "ui-test-admin-membership.png"));
                    // The games tab reuses releases and must show the server games, the publish
                    // control and the launch-ticket section.
                    adminTab = "เกมและอัปเดต"; Render();
                    WaitUntil(() => releases != null && !releasesLoading, 8000);
                    UpdateLayout();
                    if (!HasText(content, "เกมบนเซิร์ฟเวอร์") || !HasText(content, "เผยแพร่เวอร์ชันใหม่") || !HasText(content, "ระบบตั๋วเปิดเกม")) throw new Exception("Admin games tab wrong");
                    Ui.SavePng(this, Path.Combine(dir, "ui-test-admin-games.png"));
                    results.Add("PASS: backend (admin): overview with revenue and payments, users and members, games and updates");
                    // grant by email (case-insensitive), then revoke
                    lastAlert = ""; AdminGrant("FRIEND@example.com", "7", "ทดสอบ");
                    WaitUntil(() => lastAlert != "", 8000);
                    if (lastAlert.IndexOf("มอบสมาชิกให้", StringComparison.Ordinal) < 0) throw new Exception("Grant failed: " + lastAlert);
                    // An email with no account must produce the not-found message rather than a
                    // grant.
                    lastAlert = ""; AdminGrant("nobody@example.com", "7", "");
                    WaitUntil(() => lastAlert != "", 8000);
                    if (lastAlert.IndexOf("ไม่พบบัญชี", StringComparison.Ordinal) < 0) throw new Exception("Unknown email message wrong: " + lastAlert);
                    // Revokes the membership just granted, using the lower-case form of the email.
                    lastAlert = ""; AdminRevoke("friend@example.com", "");
                    WaitUntil(() => lastAlert != "", 8000);
                    if (lastAlert.IndexOf("ยกเลิกสมาชิกของ", StringComparison.Ordinal) < 0) throw new Exception("Revoke failed: " + lastAlert);
                    // launch-key setup reports readiness and shows the public key
                    lastAlert = ""; ShowLaunchKeySetup();
                    WaitUntil(() => lastAlert != "", 8000);
                    if (lastAlert.IndexOf("พร้อมใช้งาน", StringComparison.Ordinal) < 0 || lastAlert.IndexOf(new string('A', 43), StringComparison.Ordinal) < 0) throw new Exception("Init keys failed: " + lastAlert);
                    results.Add("PASS: admin: grant/revoke membership by email, unknown email message, launch-key init shows the public key");
                }
                finally { this.login = savedLogin; downloads = savedDownloads; online = savedOnline; user = savedUser; liveList = null; startProcess = savedStart; payPollMs = savedPoll; releases = null; releasesError = null; membership = null; membershipFor = null; data.Games.Remove(localGame); if (payUi != null) payUi.W.Close(); }
            }
        }
    }
}
