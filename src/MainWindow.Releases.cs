/*
 * Handles the window's online account and store work: renaming the signed-in account, reading the
 * server's release list, downloading and installing a release, publishing a game build or the
 * launcher itself, and starting a subscription. Each async handler first checks its preconditions.
 * It copies user.Session and the service object into locals, runs the blocking call through
 * Task.Run, and then reports the outcome with Notify or Alert before calling Render. The three
 * transfer handlers share the transferGame, transferState, transferCts, transferBar and
 * transferText fields and report progress through ReportTransfer. StartDownload and
 * PublishLauncher refuse to start while transferGame is set, and PublishLauncher also refuses
 * while publishingLauncher is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace ObvoRia
{
    public partial class MainWindow : Window
    {
        async void CommitDisplayName(string name)
        {
            // A non-null result from CheckDisplayName is the error message to show, so null means
            // the name is acceptable.
            string bad = LoginService.CheckDisplayName(name);
            if (bad != null) { Alert(bad); return; }
            if (login == null || user.Mode != AccessMode.Online) { Alert("ต้องเข้าสู่ระบบออนไลน์ก่อนจึงแก้ชื่อบนบัญชีได้"); return; }
            // The session and service are copied into locals before the await, so the background
            // call uses the values current when the rename started.
            AuthSession s = user.Session;
            LoginService svc = login;
            Notify("กำลังบันทึกชื่อบนบัญชี…");
            try { await Task.Run(() => svc.UpdateDisplayName(s, name)); }
            catch (AuthException ax) { Notify(StatusText()); Alert(ax.Message); return; }
            catch (Exception ex) { Notify(StatusText()); Alert("บันทึกชื่อไม่ได้: " + ex.Message); return; }
            // Sync the local display name (remembered metadata) + refresh the chrome.
            data.Account(Key).DisplayName = s.DisplayName;
            // The local save is skipped when the data file failed to load, and IO or permission
            // errors are swallowed; the server already holds the new name, so the rename is still
            // reported as saved.
            try { if (!dataLoadFailed) Storage.Save(dataFile, data); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            UpdateProfile();
            Notify("บันทึกชื่อบนบัญชีแล้ว");
        }

        /// <summary>The server's purchasable titles (cached; refresh via ตรวจหาอัปเดต).</summary>
        public async void LoadReleasesAsync(bool manual = false)
        {
            // releasesLoading blocks overlapping loads and is cleared in the finally block even if
            // the fetch throws.
            if (releasesLoading || !DownloadsOnline) return;
            releasesLoading = true;
            releasesError = null;
            if (manual)
            {
                Notify("กำลังตรวจหาอัปเดต…");
                // Also refresh the shop badge/page from the same manual check.
                membership = null; membershipError = null;
                LoadMembership();
                // Re-rendering here lets the downloads or admin page show that a check is in
                // progress before the release fetch finishes.
                if (page == "ดาวน์โหลด" || page == AdminPageName) Render();
            }
            AuthSession s = user.Session; var ds = downloads;
            try
            {
                List<ReleaseInfo> list = await Task.Run(() => ds.Releases(s));
                // The list is sorted by title, ignoring case and using the current culture's
                // ordering.
                releases = list.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            catch (AuthException ax) { releasesError = ax.Message; }
            catch (Exception ex) { releasesError = "ตรวจรายการเกมไม่สำเร็จ: " + ex.Message; }
            finally { releasesLoading = false; }
            // releases.Count is read only when releasesError is null, which means the sorted list
            // was assigned in this call.
            if (manual) Notify(releasesError == null ? "ตรวจหาอัปเดตแล้ว • " + releases.Count + " เกมบนเซิร์ฟเวอร์" : StatusText());
            if (page == "ดาวน์โหลด" || page == AdminPageName) Render();
        }

        /// <summary>Download and install one release (resumable, headroom-checked, version-archived).</summary>
        async void StartDownload(ReleaseInfo r)
        {
            if (transferGame != null) { Alert("รอให้งานที่กำลังทำอยู่เสร็จก่อน"); return; }
            if (!DownloadsOnline) { Alert("ต้องเข้าสู่ระบบแบบออนไลน์ก่อนจึงดาวน์โหลดได้"); return; }
            try
            {
                // Any failure while reading the drive is caught, and the space check is then
                // skipped rather than blocking the download.
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(baseDir)));
                // Free space must be at least three times the package size: a 2 GB release needs
                // about 6 GB, for the download, the install and a backup of the previous version.
                if (drive.AvailableFreeSpace < r.SizeBytes * 3)
                { Alert("พื้นที่ว่างในไดรฟ์ไม่พอ ต้องมีอย่างน้อยประมาณ " + Size(r.SizeBytes * 3) + " (ไฟล์ดาวน์โหลด + ติดตั้ง + สำรองเวอร์ชันเดิม)"); return; }
            }
            catch { }

            // local is null when the game is not yet in the library; in that case an entry is
            // created only after a successful install.
            Game local = data.Games.FirstOrDefault(x => x.Id == r.GameId);
            transferGame = r.GameId; transferTitle = r.Title;
            // The transfer fields are set before Render so the page can draw progress, and the
            // token from transferCts is what cancellation signals.
            transferState = new TransferProgress { Phase = "กำลังเริ่มดาวน์โหลด", Total = r.SizeBytes };
            transferCts = new System.Threading.CancellationTokenSource();
            Render();

            AuthSession s = user.Session; var ds = downloads; System.Threading.CancellationToken ct = transferCts.Token;
            string exePath = null, error = null; bool cancelled = false;
            try { exePath = await Task.Run(() => ds.DownloadAndInstall(s, local, r, ReportTransfer, ct)); }
            catch (OperationCanceledException) { cancelled = true; }
            catch (AuthException ax) { error = ax.Message; }
            catch (InvalidDataException ide) { error = "แพ็กเกจเกมไม่ถูกต้อง ไม่ได้ติดตั้ง: " + ide.Message; }
            catch (IOException io) { error = io.Message; }
            catch (UnauthorizedAccessException ua) { error = "เขียนไฟล์ในโฟลเดอร์โปรแกรมไม่ได้: " + ua.Message; }
            catch (Exception ex) { error = "ดาวน์โหลดไม่สำเร็จ: " + ex.Message; }

            // The transfer fields are cleared on every outcome, so a later download or publish can
            // start.
            transferGame = null; transferState = null; transferCts = null; transferBar = null; transferText = null;
            if (exePath != null)
            {
                if (local == null) { local = new Game { Id = r.GameId, Title = r.Title, Price = r.PriceThb }; data.Games.Add(local); }
                // Paths are compared after resolving them and trimming trailing separators,
                // ignoring case, so "D:\Games\" and "D:\Games" count as the same root.
                bool sameRoot = string.Equals(Path.GetFullPath(ds.BaseDir).TrimEnd('\\', '/'), Path.GetFullPath(baseDir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
                // When the roots match, the returned path is stored as it is; otherwise it is
                // joined to the downloads root after forward slashes are turned into the platform
                // separator.
                local.Executable = sameRoot ? exePath : Path.Combine(ds.BaseDir, exePath.Replace('/', Path.DirectorySeparatorChar));
                try { Save(); Notify("ติดตั้ง " + r.Title + " เวอร์ชัน " + r.Version + " แล้ว • เล่นได้จากหน้าคลังเกม"); }
                catch (Exception ex) { Alert("ติดตั้งไฟล์แล้ว แต่บันทึกรายการเกมไม่ได้: " + ex.Message); }
            }
            else if (cancelled) Notify("หยุดดาวน์โหลด " + r.Title + " แล้ว • กดดาวน์โหลดอีกครั้งเพื่อทำต่อจากเดิม");
            else { Notify(StatusText()); Alert(error); }
            Render();
        }

        /// <summary>Upload a local game build (admin tool). Runs with progress; safe to cancel.</summary>
        async void StartPublish(string id, string title, decimal price, string version, string exeFile, string notes, Game local)
        {
            transferGame = id; transferTitle = title + " " + version;
            transferState = new TransferProgress { Phase = "กำลังเตรียมไฟล์" };
            transferCts = new System.Threading.CancellationTokenSource();
            // The page is switched to downloads if needed so the progress display is visible.
            if (page != "ดาวน์โหลด") Go("ดาวน์โหลด"); else Render();
            AuthSession s = user.Session; var ds = downloads; System.Threading.CancellationToken ct = transferCts.Token;
            ReleaseInfo result = null; string error = null; bool cancelled = false;
            try { result = await Task.Run(() => ds.Publish(s, id, title, price, version, exeFile, notes, ReportTransfer, ct)); }
            catch (OperationCanceledException) { cancelled = true; }
            catch (AuthException ax) { error = ax.Message; }
            catch (Exception ex) { error = "เผยแพร่ไม่สำเร็จ: " + ex.Message; }
            transferGame = null; transferState = null; transferCts = null; transferBar = null; transferText = null;
            if (result != null)
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(exeFile));
                if (local == null)
                {
                    // If the caller passed no game, the library is searched by id; a new entry
                    // points at the absolute path of the published executable.
                    local = data.Games.FirstOrDefault(x => x.Id == id);
                    if (local == null) { local = new Game { Id = id, Title = title, Price = price, Executable = Path.GetFullPath(exeFile) }; data.Games.Add(local); }
                }
                // A blank or missing executable is repointed to the file that was just uploaded.
                if (string.IsNullOrWhiteSpace(local.Executable) || !File.Exists(FullFile(local.Executable))) local.Executable = Path.GetFullPath(exeFile);
                // The release marker is written only when the library entry resolves to the same
                // file that was published; a failed marker write is ignored.
                if (Path.GetFullPath(FullFile(local.Executable)).Equals(Path.GetFullPath(exeFile), StringComparison.OrdinalIgnoreCase))
                { try { GameInstaller.WriteMarker(dir, result); } catch { } }
                try { Save(); Notify("เผยแพร่ " + title + " เวอร์ชัน " + version + " แล้ว (" + Size(result.SizeBytes) + ")"); }
                catch (Exception ex) { Alert("เผยแพร่แล้ว แต่บันทึกรายการเกมไม่ได้: " + ex.Message); }
                releases = null; releasesError = null; // re-read the server list on next visit
            }
            else if (cancelled) Notify("ยกเลิกการเผยแพร่แล้ว • เวอร์ชันนี้ยังไม่ถูกเผยแพร่");
            else { Notify(StatusText()); Alert(error); }
            Render();
        }

        /// <summary>Publish the running launcher to every user (admin tool), signed with this device's release key.</summary>
        async void PublishLauncher(string notes)
        {
            // Launcher publishing waits for any game transfer or earlier launcher upload to
            // finish.
            if (transferGame != null || publishingLauncher) { Alert("รอให้งานที่กำลังทำอยู่เสร็จก่อน"); return; }
            string exe;
            try { exe = LauncherUpdater.CurrentExe(); }
            catch (Exception ex) { Alert("หาไฟล์โปรแกรมไม่พบ: " + ex.Message); return; }
            // publishingLauncher holds off launcher updates while the upload runs; the progress
            // goes through the same transfer fields as StartPublish.
            publishingLauncher = true; transferTitle = "ObvoRia Store " + AppInfo.Version;
            transferState = new TransferProgress { Phase = "กำลังเตรียมไฟล์" };
            transferCts = new System.Threading.CancellationTokenSource();
            Render();
            AuthSession s = user.Session; var ds = downloads; System.Threading.CancellationToken ct = transferCts.Token;
            LauncherRelease result = null; string error = null; bool cancelled = false;
            // The running executable is uploaded under AppInfo.Version, and
            // LauncherUpdater.SignWithStoredKey is passed as the signing callback.
            try { result = await Task.Run(() => ds.PublishLauncher(s, exe, AppInfo.Version, notes, LauncherUpdater.SignWithStoredKey, ReportTransfer, ct)); }
            catch (OperationCanceledException) { cancelled = true; }
            catch (AuthException ax) { error = ax.Message; }
            catch (Exception ex) { error = "เผยแพร่โปรแกรมไม่สำเร็จ: " + ex.Message; }
            // publishingLauncher is cleared here; transferGame is not touched because this path
            // never set it.
            publishingLauncher = false; transferState = null; transferCts = null; transferBar = null; transferText = null;
            if (result != null)
            {
                Notify("เผยแพร่ ObvoRia Store " + result.Version + " แล้ว (" + Size(result.Size) + ")");
                Alert("เผยแพร่ ObvoRia Store " + result.Version + " แล้ว • ผู้ใช้จะได้รับอัปเดตเมื่อเปิดโปรแกรม");
            }
            else if (cancelled) Notify("ยกเลิกการเผยแพร่โปรแกรมแล้ว");
            else { Notify(StatusText()); Alert(error); }
            Render();
        }

        void SubscribeWithPlan(string plan)
        {
            // LocalOnly mode gets a message saying online accounts are not configured; other
            // offline states are asked to sign in online.
            if (!DownloadsOnline) { Alert(user.Mode == AccessMode.LocalOnly ? "ยังไม่ได้ตั้งค่าระบบบัญชีออนไลน์" : "ต้องเข้าสู่ระบบแบบออนไลน์ก่อนจึงสมัครสมาชิกได้"); return; }
            // membership can be null before it loads, so the admin shortcut applies only once
            // membership data is present.
            if (membership != null && membership.IsAdmin) { Alert("บัญชีแอดมินเล่นได้ทุกเกมอยู่แล้ว"); return; }
            SubscribeDialog(plan);
        }

    }
}
