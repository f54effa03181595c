/*
 * Builds the account settings page and the downloads-and-updates page of the main window, and
 * keeps the on-screen progress of a running file transfer up to date. Both pages add WPF elements
 * to a panel. What each page shows depends on the access mode, the session and the IsAdmin and
 * DownloadsOnline checks. Progress reaches the screen through ReportTransfer, which switches to
 * the dispatcher and then either refreshes the bar and text built by TransferProgressPanel or
 * rebuilds the page. While transferGame is set, the publish and download buttons are disabled, and
 * closing the window asks before cancelling the transfer through transferCts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
namespace ObvoRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Guests see only an intro and a sign-in button. Account holders get a details table, an
        /// optional membership box, the name and avatar editors, the sign-out row, a live-sharing
        /// checkbox and an admin button, each shown according to the access mode and role.
        /// </summary>
        private void AccountSettings(StackPanel p)
        {
            p.Children.Add(T("บัญชี", 23, null, true));
            // The early return keeps guests from reaching any code below that reads user.Session.
            if (!user.HasAccount)
            {
                var intro = T("ยังไม่ได้เข้าสู่ระบบ • ใช้แบบออฟไลน์ในฐานะผู้เยี่ยมชม\nเปิดร้านและเล่นเกมในเครื่องได้ ตะกร้าและรายการโปรดเก็บในเครื่องนี้", 15, Muted, false);
                intro.Margin = new Thickness(0, 10, 0, 0);
                p.Children.Add(intro);
                var signIn = Btn("เข้าสู่ระบบ / สมัครสมาชิก", delegate
                {
                    // Signing in closes the window with NextLogin set to false; the offline retry
                    // button further down closes it with true instead.
                    NextLogin = false;
                    Close();
                }, true, "user");
                signIn.Margin = new Thickness(0, 16, 0, 0);
                signIn.HorizontalAlignment = HorizontalAlignment.Left;
                p.Children.Add(signIn);
                return;
            }
            var session = user.Session;
            var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The rows are fixed: email, account number ("-" when empty), role and status. Status
            // sits at index 3, which the colour test in the loop relies on.
            var rows = new[] { new KeyValuePair<string, string>("อีเมล", session.Email), new KeyValuePair<string, string>("เลขบัญชี (ID)", string.IsNullOrEmpty(session.AccountNo) ? "-" : session.AccountNo), new KeyValuePair<string, string>("สิทธิ์", session.IsAdminRole() ? "แอดมินร้าน" : "ผู้ใช้"), new KeyValuePair<string, string>("สถานะ", user.Mode == AccessMode.Online ? "ออนไลน์ (ยืนยันกับเซิร์ฟเวอร์แล้ว)" : "ออฟไลน์ (ข้อมูลล่าสุดที่จำไว้)") };
            for (var i = 0; i < rows.Length; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var key = T(rows[i].Key, 15, Muted, false);
                key.Margin = new Thickness(0, 4, 0, 4);
                Grid.SetRow(key, i);
                grid.Children.Add(key);
                // Only the status value (row 3) gets the OnlineDot colour, and only in Online
                // mode; every other value is white.
                var value = T(rows[i].Value, 15, (i == 3 && user.Mode == AccessMode.Online) ? Ui.OnlineDot : White, true);
                value.Margin = new Thickness(0, 4, 0, 4);
                Grid.SetRow(value, i);
                Grid.SetColumn(value, 1);
                grid.Children.Add(value);
            }
            p.Children.Add(grid);
            // MembershipBox can return null, in which case nothing is added and no gap is left.
            if (this.DownloadsOnline)
            {
                var membership = MembershipBox();
                if (membership != null)
                {
                    membership.Margin = new Thickness(0, 16, 0, 0);
                    p.Children.Add(membership);
                }
            }

            var nameBox = Input(p, user.Mode == AccessMode.Online ? "ชื่อที่แสดง (บันทึกบนบัญชีออนไลน์)" : "ชื่อที่แสดง (แก้ได้เมื่อออนไลน์)", session.ShownName(), false);
            // The box is always shown so the current name stays visible, but it can only be edited
            // online. The save button below exists only online, and it passes the untrimmed text
            // to CommitDisplayName.
            nameBox.IsEnabled = user.Mode == AccessMode.Online;
            if (user.Mode == AccessMode.Online)
            {
                var saveName = Btn("บันทึกชื่อบนบัญชี", delegate { CommitDisplayName(nameBox.Text); }, true, "check");
                saveName.Margin = new Thickness(0, 12, 0, 0);
                saveName.HorizontalAlignment = HorizontalAlignment.Left;
                p.Children.Add(saveName);
            }
            // The avatar path is stored on the local account record for Key, not on the server.
            // The save button writes it to disk with Save, then calls Rebuild so the new picture
            // appears.
            var account = data.Account(Key);
            var avatarBox = Input(p, "รูปโปรไฟล์ (เก็บในเครื่องนี้ ยังไม่อัปโหลดขึ้นเซิร์ฟเวอร์)", account.Avatar, false);
            ChooseFile(p, "เลือกรูปของคุณ", avatarBox, "Images|*.png;*.jpg;*.jpeg;*.bmp");
            var save = Btn("บันทึกรูปโปรไฟล์", delegate
            {
                // The path is trimmed before storing; an empty box stores an empty string.
                account.Avatar = avatarBox.Text.Trim();
                Save();
                Rebuild();
                Notify("บันทึกรูปโปรไฟล์แล้ว");
            }, false, null);
            save.Margin = new Thickness(0, 12, 0, 0);
            save.HorizontalAlignment = HorizontalAlignment.Left;
            p.Children.Add(save);
            var row = Row();
            row.Margin = new Thickness(0, 22, 0, 0);
            // A reconnect button appears only in Offline mode. It closes the window with NextLogin
            // set to true, next to the sign-out button.
            if (user.Mode == AccessMode.Offline)
            {
                var retry = Btn("เชื่อมต่อออนไลน์อีกครั้ง", delegate
                {
                    NextLogin = true;
                    Close();
                }, true, "refresh");
                retry.Margin = new Thickness(0, 0, 12, 0);
                row.Children.Add(retry);
            }
            row.Children.Add(Btn("ออกจากระบบ", SignOut, false, "logout"));
            p.Children.Add(row);
            // The live-sharing choice needs Online mode and a non-null online object; it is stored
            // on the local account record.
            if (user.Mode == AccessMode.Online && online != null)
            {
                var account2 = data.Account(Key);
                var share = new CheckBox { Content = "แสดงไลฟ์ของฉันในแถบ กำลังไลฟ์ ของร้าน (เมื่อเปิดเกมจากร้านแล้วเชื่อม TikTok LIVE)", IsChecked = !account2.HideMyLive, Margin = new Thickness(0, 20, 0, 0) };
                // The checkbox means "show", so HideMyLive stores the inverse. A null IsChecked
                // counts as unchecked, which hides the live. Each click is saved at once.
                share.Click += delegate { account2.HideMyLive = !share.IsChecked.GetValueOrDefault(); Save(); };
                p.Children.Add(share);
            }

            if (this.IsAdmin)
            {
                var admin = Btn("เปิดหลังบ้าน (แอดมิน)", delegate { Go(AdminPageName); }, true, "shield");
                admin.Margin = new Thickness(0, 20, 0, 0);
                admin.HorizontalAlignment = HorizontalAlignment.Left;
                p.Children.Add(admin);
            }
        }
        /// <summary>
        /// Shows the admin section for publishing the running launcher. It ends after the
        /// explanatory text when this machine has no signing key.
        /// </summary>
        private void AdminLauncherTools(StackPanel p)
        {
            Rule(p);
            p.Children.Add(T("อัปเดตโปรแกรม ObvoRia Store (แอดมิน)", 23, null, true));
            bool canSign = false;
            // Any exception from the key check counts as "no key". The section then shows only the
            // explanation and returns.
            try { canSign = LauncherUpdater.HasSigningKey(); } catch (Exception) { }
            var info = T(canSign
                ? "เผยแพร่ไฟล์ JalneTix.exe ที่เปิดอยู่นี้ (เวอร์ชัน 1.5.0) ให้ผู้ใช้ทุกคนอัปเดต • ลงลายเซ็นด้วยกุญแจในเครื่องนี้ก่อนอัปโหลด ผู้ใช้จะติดตั้งเฉพาะไฟล์ที่ลายเซ็นถูกต้อง • เวอร์ชันต้องใหม่กว่าที่เผยแพร่อยู่"
                : "เครื่องนี้ไม่มีกุญแจเซ็นอัปเดต จึงเผยแพร่โปรแกรมไม่ได้ (ต้องเผยแพร่จากเครื่องแอดมินที่สร้างกุญแจไว้)", 14, Muted, false);
            info.TextWrapping = TextWrapping.Wrap;
            p.Children.Add(info);
            if (!canSign) return;
            // While a publish is running, its progress box appears above the release-notes input.
            if (publishingLauncher) p.Children.Add(TransferBox(null));
            var notes = Input(p, "มีอะไรใหม่ (ผู้ใช้จะเห็นข้อความนี้ตอนอัปเดต)", "", true);
            var go = Btn("เผยแพร่โปรแกรมเวอร์ชัน 1.5.0", delegate { PublishLauncher(notes.Text); }, true, "upload");
            go.Margin = new Thickness(0, 14, 0, 0);
            go.HorizontalAlignment = HorizontalAlignment.Left;
            // Publishing the launcher is blocked while a game transfer or another publish runs.
            go.IsEnabled = transferGame == null && !publishingLauncher;
            p.Children.Add(go);
        }

        /// <summary>
        /// Asks for confirmation first; answering anything but Yes leaves everything unchanged.
        /// </summary>
        private void SignOut()
        {
            if (MessageBox.Show(this, "ออกจากระบบบัญชีนี้ในเครื่องนี้?\nตะกร้าและรายการโปรดของบัญชียังเก็บไว้ในเครื่อง", "ออกจากระบบ", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The session and service are captured first, so the background revoke below still has
            // them after the window closes.
            var session = user.Session;
            var svc = login;
            if (svc != null)
            {
                // The login service's store is cleared whenever the service exists. The
                // server-side revoke only runs in Online mode, on a pool thread that is not
                // awaited, so closing never waits for the network.
                svc.Store.Clear();
                if (user.Mode == AccessMode.Online)
                {
                    System.Threading.Tasks.Task.Run(() => svc.Revoke(session));
                }
            }

            NextLogin = false;
            Close();
        }
        /// <summary>
        /// Requires a live Online session with the admin role; an admin who is Offline does not
        /// count.
        /// </summary>
        private bool IsAdmin
        {
            get
            {
                return user.Mode == AccessMode.Online && user.Session != null && user.Session.IsAdminRole();
            }
        }

        /// <summary>
        /// True only when Online with a session and a download service that reports itself
        /// available; every server-backed part of both pages checks this.
        /// </summary>
        private bool DownloadsOnline
        {
            get
            {
                return user.Mode == AccessMode.Online && user.Session != null && downloads != null && downloads.Available;
            }
        }
        /// <summary>
        /// Formats a byte count with dot decimals (invariant culture). At 1 GiB and above it uses
        /// two decimals, at 1 MiB and above one decimal, and below that it rounds up to whole KB
        /// with a minimum of 1. Examples: 1536 gives (1536+1023)/1024 = 2 KB, 0 gives 1 KB, 1572864
        /// gives "1.5 MB".
        /// </summary>
        private static string Size(long b)
        {
            if (b >= 1024L * 1024 * 1024) return (b / (1024.0 * 1024 * 1024)).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " GB";
            if (b >= 1024L * 1024) return (b / (1024.0 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
            return Math.Max(1, (b + 1023) / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture) + " KB";
        }

        /// <summary>
        /// Fills content with a header and its action buttons, then either a notice explaining why
        /// downloads are unavailable or the server release list. Local games come last.
        /// </summary>
        private void Downloads()
        {
            var head = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(T("ดาวน์โหลดและอัปเดต", 30, null, true));
            var actions = Row();
            actions.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(actions, 1);
            head.Children.Add(actions);
            if (DownloadsOnline)
            {
                // While releases are loading, the check button shows a busy label and is disabled.
                // Clicking it forces a reload (true).
                var check = Btn(releasesLoading ? "กำลังตรวจ…" : "ตรวจหาอัปเดต", delegate { LoadReleasesAsync(true); }, false, "refresh");
                check.IsEnabled = !releasesLoading;
                actions.Children.Add(check);
                if (IsAdmin)
                {
                    var publish = Btn("เผยแพร่เกมใหม่", delegate { PublishDialog(null, null); }, true, "upload");
                    publish.Margin = new Thickness(10, 0, 0, 0);
                    // New publishes are blocked while any transfer runs.
                    publish.IsEnabled = transferGame == null;
                    actions.Children.Add(publish);
                }
            }
            content.Children.Add(head);
            if (DownloadsOnline)
            {
                var membership = MembershipBox();
                if (membership != null) content.Children.Add(membership);
            }
            if (!DownloadsOnline)
            {
                // The reason is chosen in this order: Offline mode, then LocalOnly mode, then the
                // download service's own Problem text, then a generic "server not configured"
                // message.
                var why = user.Mode == AccessMode.Offline
                    ? "ตอนนี้ใช้งานแบบออฟไลน์ เชื่อมต่อออนไลน์เพื่อดาวน์โหลดหรืออัปเดตเกม"
                    : user.Mode == AccessMode.LocalOnly
                        ? "ยังไม่ได้ตั้งค่าระบบบัญชีออนไลน์ ใช้ได้เฉพาะเกมที่อยู่ในเครื่อง"
                        : (downloads != null && downloads.Problem != null) ? downloads.Problem : "ยังไม่ได้ตั้งค่าเซิร์ฟเวอร์ดาวน์โหลด";
                var notice = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };
                notice.Children.Add(T("ดาวน์โหลดจากเซิร์ฟเวอร์ยังใช้ไม่ได้", 17, Orange, true));
                var noticeText = T(why, 14, Muted, false);
                noticeText.TextWrapping = TextWrapping.Wrap;
                notice.Children.Add(noticeText);
                if (user.Mode == AccessMode.Offline)
                {
                    var retry = Btn("เชื่อมต่อออนไลน์อีกครั้ง", delegate
                    {
                        NextLogin = true;
                        Close();
                    }, true, "refresh");
                    retry.Margin = new Thickness(0, 12, 0, 0);
                    retry.HorizontalAlignment = HorizontalAlignment.Left;
                    notice.Children.Add(retry);
                }
                var noticeBox = Box(notice, null, 12);
                noticeBox.Margin = new Thickness(0, 0, 0, 16);
                content.Children.Add(noticeBox);
            }
            else
            {
                // The list loads automatically only once: not when it is already loaded, while it
                // is loading, or after an error. After an error, only the retry button (which
                // forces a reload) tries again.
                if (releases == null && !releasesLoading && releasesError == null) LoadReleasesAsync(false);
                if (releasesError != null)
                {
                    var p = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };
                    p.Children.Add(T("ตรวจรายการเกมบนเซิร์ฟเวอร์ไม่สำเร็จ", 17, Ui.ErrorText, true));
                    var t = T(releasesError, 14, Muted, false);
                    t.TextWrapping = TextWrapping.Wrap;
                    p.Children.Add(t);
                    var c = Btn("ลองอีกครั้ง", delegate { LoadReleasesAsync(true); }, false, "refresh");
                    c.Margin = new Thickness(0, 12, 0, 0);
                    c.HorizontalAlignment = HorizontalAlignment.Left;
                    p.Children.Add(c);
                    var panel = Box(p, null, 12);
                    panel.Margin = new Thickness(0, 0, 0, 16);
                    content.Children.Add(panel);
                }
                // The loading line appears only before any list exists; during a refresh the old
                // list stays on screen.
                if (releases == null && releasesLoading) content.Children.Add(T("กำลังตรวจรายการเกมบนเซิร์ฟเวอร์…", 15, Muted, false));
                if (releases != null)
                {
                    // A transfer for a game not on the server list, such as a first publish, gets
                    // its own progress box here. A listed game shows its progress inside its own
                    // row.
                    if (transferGame != null && !releases.Any(r => r.GameId == transferGame)) content.Children.Add(TransferBox(null));
                    if (releases.Count == 0)
                    {
                        // Admins get a publish hint and button. Other users get a plain message,
                        // plus a membership hint when membership is known and the account is not a
                        // member.
                        Empty("ยังไม่มีเกมให้ดาวน์โหลด", IsAdmin ? "กด เผยแพร่เกมใหม่ แล้วเลือกไฟล์ .exe ของเกม ระบบจะอัปโหลดทั้งโฟลเดอร์ให้" : (membership != null && !membership.IsMember ? "บัญชีนี้ยังไม่มีเกมที่ดาวน์โหลดได้ • สมัครสมาชิกเพื่อดาวน์โหลดและเล่นได้ทุกเกม" : "บัญชีนี้ยังไม่มีเกมที่ดาวน์โหลดได้"), IsAdmin ? "เผยแพร่เกมใหม่" : null, IsAdmin ? new Action(delegate { PublishDialog(null, null); }) : null);
                    }
                    foreach (var r in releases)
                    {
                        content.Children.Add(ReleaseRow(r));
                    }
                }
            }
            // Lists games that have an executable and are not covered by a server release. Games
            // are only excluded when releases are loaded and downloads are online, so offline
            // every local game with an executable is listed.
            var local = data.Games.Where(g => !string.IsNullOrWhiteSpace(g.Executable) && !(releases != null && DownloadsOnline && releases.Any(r => r.GameId == g.Id))).ToList();
            if (local.Count > 0)
            {
                var heading = T(releases != null && DownloadsOnline ? "เกมในเครื่องที่ไม่มีบนเซิร์ฟเวอร์" : "เกมในเครื่อง", 20, null, true);
                heading.Margin = new Thickness(0, 18, 0, 10);
                content.Children.Add(heading);
                foreach (var g in local)
                {
                    var row = new Grid { Margin = new Thickness(18, 14, 18, 14) };
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var info = new StackPanel();
                    // Each render checks the resolved path on disk. A missing file shows a muted
                    // "not found" line and hides the admin publish button.
                    var ok = File.Exists(FullFile(g.Executable));
                    info.Children.Add(T(g.Title, 19, null, true));
                    info.Children.Add(T(ok ? "พร้อมเปิดเล่น" : "ไม่พบไฟล์เกม", 14, ok ? Orange : Muted, false));
                    var path = T(g.Executable, 12, Muted, false);
                    path.TextTrimming = TextTrimming.CharacterEllipsis;
                    info.Children.Add(path);
                    row.Children.Add(info);
                    if (IsAdmin && DownloadsOnline && ok)
                    {
                        var publish = Btn("เผยแพร่ขึ้นเซิร์ฟเวอร์", delegate { PublishDialog(g, null); }, false, "upload");
                        publish.VerticalAlignment = VerticalAlignment.Center;
                        publish.IsEnabled = transferGame == null;
                        Grid.SetColumn(publish, 1);
                        row.Children.Add(publish);
                    }
                    var rowBox = Box(row, null, 12);
                    rowBox.Margin = new Thickness(0, 0, 0, 12);
                    content.Children.Add(rowBox);
                }
            }
            else if (!DownloadsOnline) Empty("ใช้เกมที่ติดตั้งในเครื่อง", "เลือกไฟล์ .exe ของเกมเพื่อเพิ่มเข้าคลัง แล้วกดเล่นจากหน้าคลังเกม", "เพิ่มเกมจากเครื่อง", user.CanManageCatalog ? new Action(delegate { EditGame(null); }) : null);
        }
        /// <summary>
        /// Builds one release row. The row's state comes from comparing the install marker of the
        /// matching local game with the release's version and hash.
        /// </summary>
        private UIElement ReleaseRow(ReleaseInfo r)
        {
            var installed = data.Games.FirstOrDefault(x => x.Id == r.GameId);
            var onDisk = installed != null && !string.IsNullOrWhiteSpace(installed.Executable) && File.Exists(FullFile(installed.Executable));
            // The marker is read only when the game's executable exists. It uses the download
            // service's BaseDir when that service exists, and baseDir otherwise.
            var marker = onDisk ? GameInstaller.ReadMarker(downloads != null ? downloads.BaseDir : baseDir, installed) : null;
            // Both version and Sha256 must match. The same version with a different hash still
            // counts as needing an update.
            var current = marker != null && marker.Version == r.Version && marker.Sha256 == r.Sha256;
            // There are four states: not installed, latest, an older marked version, or installed
            // without a marker (from an existing local package).
            var state = !onDisk ? "ยังไม่ได้ติดตั้ง" : current ? "ติดตั้งเวอร์ชันล่าสุดแล้ว" : marker != null ? "ติดตั้งเวอร์ชัน " + marker.Version + " อยู่ • มีเวอร์ชันใหม่" : "ติดตั้งจากแพ็กเกจเดิมในเครื่อง • อัปเดตเพื่อใช้เวอร์ชันจากเซิร์ฟเวอร์";

            var grid = new Grid { Margin = new Thickness(18, 16, 18, 16) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel();
            grid.Children.Add(info);
            info.Children.Add(T(r.Title, 20, null, true));
            // Any price above zero is labelled "for members"; zero or less is labelled free.
            info.Children.Add(T("เวอร์ชัน " + r.Version + " • " + Size(r.SizeBytes) + " • " + (r.PriceThb > 0 ? "สำหรับสมาชิก" : "ฟรี"), 14, Muted, false));
            info.Children.Add(T(state, 14, current ? Muted : Orange, false));
            if (!string.IsNullOrWhiteSpace(r.Notes))
            {
                var notes = T(r.Notes, 13, Muted, false);
                notes.TextWrapping = TextWrapping.Wrap;
                notes.Margin = new Thickness(0, 6, 0, 0);
                info.Children.Add(notes);
            }
            var actions = Row();
            actions.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            // The row of the game being transferred swaps its buttons for a stop button and shows
            // live progress.
            if (transferGame == r.GameId)
            {
                info.Children.Add(TransferProgressPanel());
                actions.Children.Add(Btn("หยุด", CancelTransfer, false, "close"));
            }
            else
            {
                // The button is disabled when already current or while any transfer runs. It uses
                // primary styling only when there is something to download.
                var action = Btn(!onDisk ? "ดาวน์โหลด" : current ? "ล่าสุดแล้ว" : "อัปเดต", delegate { StartDownload(r); }, !current, current ? "check" : "download");
                action.IsEnabled = !current && transferGame == null;
                actions.Children.Add(action);
                if (IsAdmin)
                {
                    var publish = Btn("เผยแพร่เวอร์ชันใหม่", delegate { PublishDialog(installed, r); }, false, "upload");
                    publish.Margin = new Thickness(10, 0, 0, 0);
                    publish.IsEnabled = transferGame == null;
                    actions.Children.Add(publish);
                }
            }
            var box = Box(grid, null, 12);
            box.Margin = new Thickness(0, 0, 0, 12);
            return box;
        }
        /// <summary>
        /// Standalone progress card titled with transferTitle (empty when null). The parameter is
        /// ignored.
        /// </summary>
        private UIElement TransferBox(object unused)
        {
            var panel = new Grid { Margin = new Thickness(18, 16, 18, 16) };
            panel.ColumnDefinitions.Add(new ColumnDefinition());
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel();
            text.Children.Add(T(transferTitle ?? "", 20, null, true));
            text.Children.Add(TransferProgressPanel());
            panel.Children.Add(text);
            var cancel = Btn("หยุด", CancelTransfer, false, "close");
            cancel.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cancel, 1);
            panel.Children.Add(cancel);
            var box = Box(panel, null, 12);
            box.Margin = new Thickness(0, 0, 0, 12);
            return box;
        }
        /// <summary>
        /// Each call replaces the transferBar and transferText fields, so only the most recently
        /// built panel receives updates. The immediate UpdateTransferUi call shows the current
        /// state instead of an empty bar.
        /// </summary>
        private FrameworkElement TransferProgressPanel()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 10, 24, 0) };
            transferBar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Foreground = Orange, Background = B("#2a2a2a"), BorderThickness = new Thickness(0) };
            transferText = T("", 13, Muted, false);
            transferText.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(transferBar);
            panel.Children.Add(transferText);
            UpdateTransferUi();
            return panel;
        }
        private void UpdateTransferUi()
        {
            // Before the first progress report there is nothing to show, so the new controls stay
            // blank.
            if (transferState == null) return;
            var p = transferState;
            var line = TransferLine(p);
            if (transferBar != null)
            {
                // An unknown total (zero or less) shows an indeterminate bar rather than a
                // misleading 0%. The same line is also mirrored into the toast when one exists.
                transferBar.IsIndeterminate = p.Total <= 0;
                if (p.Total > 0) transferBar.Value = p.Percent;
            }
            if (transferText != null) transferText.Text = line;
            if (toast != null) toast.Text = (transferTitle ?? "") + " • " + line;
        }
        /// <summary>
        /// Example: Phase "x", Done 1048576, Total 2097152, Percent 50 gives "x 50% • 1.0 MB / 2.0
        /// MB". The speed suffix is added only above 1 byte per second, and percent is rounded to a
        /// whole number.
        /// </summary>
        private static string TransferLine(TransferProgress p)
        {
            var text = p.Phase ?? "";
            if (p.Total > 0) text += " " + p.Percent.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "% • " + Size(p.Done) + " / " + Size(p.Total);
            if (p.BytesPerSecond > 1) text += " • " + Size((long)p.BytesPerSecond) + "/วินาที";
            return text;
        }

        /// <summary>
        /// Reports can come from worker threads, so the state is stored and applied on the
        /// dispatcher. If no progress controls exist yet, the whole page is rebuilt instead.
        /// </summary>
        private void ReportTransfer(TransferProgress p)
        {
            Dispatcher.BeginInvoke((Action)delegate
            {
                transferState = p;
                if (transferBar != null && transferText != null) UpdateTransferUi();
                else Rebuild();
            });
        }
        /// <summary>
        /// Only signals the token; the transfer code does the actual stopping. This does nothing
        /// when no transfer token exists.
        /// </summary>
        private void CancelTransfer()
        {
            if (transferCts != null)
            {
                transferCts.Cancel();
                Notify("กำลังหยุด…");
            }
        }

        /// <summary>
        /// Runs only while a transfer is active. During UI testing the question is skipped and the
        /// transfer is cancelled directly.
        /// </summary>
        private void OnClosingWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (transferGame == null || transferCts == null) return;
            if (!uiTesting && MessageBox.Show(this, "กำลังโอนไฟล์ " + transferTitle + " อยู่\nปิดโปรแกรมตอนนี้? (ดาวน์โหลดจะทำต่อจากเดิมได้ภายหลัง)", "ObvoRia Store", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                // Declining keeps the window open and resets NextLogin to null, dropping any
                // choice set by the button that called Close.
                e.Cancel = true;
                NextLogin = null;
                return;
            }
            // Confirming cancels the transfer and lets the close continue.
            transferCts.Cancel();
        }
    }
}
