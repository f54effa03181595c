/*
 * Runs game distribution against an HTTP worker whose address comes from the online config,
 * sending every authenticated call with the session's bearer token after `login.EnsureFresh`.
 * Downloads stream into a `.part` file that can resume, are checked against the release's size and
 * SHA-256, renamed to a zip, installed and then deleted. Publishing zips a game folder or copies a
 * launcher exe, hashes it, sends it in numbered parts through a create/part/complete upload
 * session, and records the release only after the upload succeeds. Membership, payment,
 * launch-ticket and key calls share the `Json` helper and `WorkerError`, and `Retries` and
 * `PartSize` tune both transfer loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ObvoRia
{
    /// <summary>Online distribution: game downloads, publishing, memberships and payments through the download worker.</summary>
    public class DownloadService
    {
        /// <summary>
        /// Game ids are 1–64 characters: a lowercase letter or digit, then up to 63 of a-z, 0-9,
        /// dot, underscore or dash. Slashes and uppercase can't pass, and the first character can't
        /// be a dot or dash; ids go into local file names and object keys.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex IdRe = new System.Text.RegularExpressions.Regex("^[a-z0-9][a-z0-9._-]{0,63}$");
        /// <summary>
        /// Versions are 1–32 characters and may use uppercase, unlike ids; they also go into file
        /// names and object keys.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex VersionRe = new System.Text.RegularExpressions.Regex("^[A-Za-z0-9][A-Za-z0-9._-]{0,31}$");
        private readonly LoginService login;
        private readonly string workerUrl;
        public string BaseDir { get; private set; }
        /// <summary>
        /// Upload part size in bytes, read by `Upload` for every part except a shorter last one.
        /// </summary>
        public int PartSize { get; set; }
        /// <summary>
        /// Extra attempts after the first failure, so the default of 4 allows up to five tries per
        /// download or per upload part.
        /// </summary>
        public int Retries { get; set; }

        public DownloadService(LoginService service, string baseDir)
        {
            login = service;
            BaseDir = baseDir;
            // 52428800 is 50 × 1024 × 1024, so parts default to 50 MiB.
            PartSize = 52428800;
            Retries = 4;
            // The worker address is kept only when the config marks downloads usable; otherwise it
            // stays null, which makes `Available` false and `Problem` explain why.
            workerUrl = (service != null && service.Config != null && service.Config.DownloadsUsable) ? service.Config.DownloadUrl : null;
        }
        /// <summary>ดาวน์โหลด/อัปเดต/เปิดเกม พร้อม worker + บัญชีออนไลน์</summary>
        public bool Available { get { return workerUrl != null && login != null && login.Online; } }
        /// <summary>
        /// Gives the first reason, in check order, why online features can't run: login state, then
        /// the config's own download problem, then a missing worker address. It returns null when
        /// none applies.
        /// </summary>
        public string Problem
        {
            get
            {
                if (login == null || !login.Online) return "ต้องตั้งค่าบัญชีออนไลน์และเข้าสู่ระบบก่อน";
                if (login.Config.DownloadProblem != null) return login.Config.DownloadProblem;
                if (workerUrl == null) return "ยังไม่ได้ตั้งค่าเซิร์ฟเวอร์ดาวน์โหลด (DownloadUrl ใน Config/online.json)";
                return null;
            }
        }
        public string DownloadsDir { get { return Path.Combine(BaseDir, "Downloads"); } }
        public string GamesDir { get { return Path.Combine(BaseDir, "Games"); } }

        /// <summary>
        /// Makes no `Available` check; it refreshes the session and reads the release list through
        /// the login client, not the worker.
        /// </summary>
        public List<ReleaseInfo> Releases(AuthSession s)
        {
            login.EnsureFresh(s);
            return login.Client.GetReleases(s);
        }

        /// <summary>ดาวน์โหลด zip เกมแล้วติดตั้ง — reuse ไฟล์เดิมถ้า sha256/ขนาดตรง, ตรวจสอบก่อนติดตั้ง</summary>
        public string DownloadAndInstall(AuthSession s, Game g, ReleaseInfo r, Action<TransferProgress> progress, CancellationToken ct)
        {
            // The release's id and version are checked before use because both become part of a
            // local file name.
            if (!Available) throw new AuthException("downloads_off", Problem, false);
            if (!IdRe.IsMatch(r.GameId ?? "") || !VersionRe.IsMatch(r.Version ?? ""))
                throw new AuthException("bad_release", "ข้อมูลเวอร์ชันจากเซิร์ฟเวอร์ไม่ถูกต้อง", false);
            Directory.CreateDirectory(DownloadsDir);
            var zip = Path.Combine(DownloadsDir, r.GameId + "-" + r.Version + ".zip");
            var part = zip + ".part";
            // reuse a previously verified download
            if (!(File.Exists(zip) && new FileInfo(zip).Length == r.SizeBytes && GameInstaller.Sha256File(zip, ct) == r.Sha256))
            {
                // `Download` continues from whatever bytes the `.part` file already holds, so an
                // interrupted earlier run is not repeated from zero.
                Download(s, r, part, progress, ct);
                Report(progress, "กำลังตรวจไฟล์", 0, r.SizeBytes, 0);
                var sha = GameInstaller.Sha256File(part, ct);
                // Size and hash must both match; on mismatch the partial file is deleted so the
                // next attempt starts clean instead of resuming corrupt bytes.
                if (new FileInfo(part).Length != r.SizeBytes || sha != r.Sha256)
                {
                    File.Delete(part);
                    throw new AuthException("bad_file", "ไฟล์ที่ดาวน์โหลดไม่ตรงกับไฟล์ต้นฉบับ (ขนาดหรือ sha256 ไม่ตรง) ระบบลบไฟล์แล้ว กรุณาดาวน์โหลดใหม่", false);
                }
                // `File.Move` fails when the target exists, so a stale zip that failed the reuse
                // check is removed first.
                if (File.Exists(zip)) File.Delete(zip);
                File.Move(part, zip);
            }
            Report(progress, "กำลังติดตั้ง", 0, 0, 0);
            string result;
            // A corrupt archive deletes the zip and rethrows. Any other failure, such as
            // cancellation, leaves the verified zip for the next call to reuse without downloading
            // again.
            try { result = GameInstaller.Install(BaseDir, g, r, zip, ct); }
            catch (InvalidDataException) { File.Delete(zip); throw; }   // corrupt zip -> fresh start next time
            File.Delete(zip);
            return result;
        }

        /// <summary>
        /// Loops until the `.part` file reaches `r.SizeBytes`. Each pass re-reads the file length
        /// as the resume offset and requests the rest with an HTTP range header. Network failures
        /// sleep and retry; HTTP errors other than 416 end the loop at once.
        /// </summary>
        private void Download(AuthSession s, ReleaseInfo r, string part,
            Action<TransferProgress> progress, CancellationToken ct)
        {
            var buf = new byte[81920];
            DateTime start = DateTime.UtcNow;
            // Bytes already on disk before this call are left out of the speed figure. For
            // example, resuming at 10 MB and reaching 30 MB after 4 seconds reports (30 − 10) / 4
            // = 5 MB per second.
            long startedWith = File.Exists(part) ? new FileInfo(part).Length : 0;
            int attempt = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A file longer than the release can't be a valid prefix, so it is discarded and
                // the request starts from byte 0.
                if (offset > r.SizeBytes) { File.Delete(part); offset = 0; }
                // Ends the loop when the file is already complete. A zero-size release never stops
                // here; it stops after one request, at the length check below.
                if (offset == r.SizeBytes && r.SizeBytes > 0) break;
                // The token is refreshed on each pass, so a long download spread over several
                // requests keeps a valid bearer token.
                login.EnsureFresh(s);
                var req = (HttpWebRequest)WebRequest.Create(workerUrl + "/v1/download/" + Uri.EscapeDataString(r.GameId));
                req.Method = "GET"; req.Timeout = 30000; req.ReadWriteTimeout = 60000;
                req.UserAgent = "JalneTix/1.1"; req.KeepAlive = false;
                req.Headers["Authorization"] = "Bearer " + s.AccessToken;
                // `AddRange(offset)` asks for bytes from `offset` to the end of the file.
                if (offset > 0) req.AddRange(offset);
                HttpWebResponse resp = null;
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                    using (resp)
                    {
                        bool partial = resp.StatusCode == HttpStatusCode.PartialContent;
                        // A 200 reply to a range request sends the whole file. Resetting `offset`
                        // to 0 opens the part file with `Create`, which truncates it instead of
                        // appending the full body after the old bytes.
                        if (offset > 0 && !partial) offset = 0;
                        var servedVersion = resp.Headers["x-obvoria-version"];
                        // If the worker reports it is serving a different version than requested,
                        // appending would mix two builds. This exception is not caught by the
                        // handlers below, so the loop ends with the part file kept.
                        if (!string.IsNullOrEmpty(servedVersion) && servedVersion != r.Version)
                            throw new AuthException("version_changed",
                                "มีเวอร์ชันใหม่กว่าเผยแพร่ระหว่างดาวน์โหลด กด \"ตรวจหาอัปเดต\" แล้วลองใหม่", false);
                        using (var net = resp.GetResponseStream())
                        using (var fs = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            long done = offset;
                            DateTime last = DateTime.MinValue;
                            int n;
                            while ((n = net.Read(buf, 0, buf.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                fs.Write(buf, 0, n); done += n;
                                // Progress is reported at most about every 200 ms. Because `last`
                                // starts at `DateTime.MinValue`, the first chunk always reports.
                                if ((DateTime.UtcNow - last).TotalMilliseconds > 200)
                                {
                                    last = DateTime.UtcNow;
                                    double secs = Math.Max(0.001, (DateTime.UtcNow - start).TotalSeconds);
                                    Report(progress, "กำลังดาวน์โหลด", done, r.SizeBytes, (done - startedWith) / secs);
                                }
                            }
                        }
                    }
                }
                catch (WebException wex)
                {
                    resp = wex.Response as HttpWebResponse;
                    if (resp != null)
                    {
                        using (resp)
                        {
                            string txt;
                            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                                txt = sr.ReadToEnd();
                            // 416 means the range no longer fits the stored object. The part is
                            // deleted and the loop restarts from byte 0 while retries remain; once
                            // they run out, the status falls through to `WorkerError`.
                            if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                            {
                                File.Delete(part);
                                if (attempt < Retries) { attempt++; continue; }
                            }
                            throw WorkerError((int)resp.StatusCode, txt);
                        }
                    }
                    // A failure with no HTTP response is treated as a network error. The backoff
                    // is 1, 2, 3, then 4 seconds with the default `Retries`, capped at 8 seconds,
                    // and the error is marked retryable.
                    if (attempt >= Retries) throw new AuthException("network", SupabaseAuthClient.ThaiMessage("network", 0, null), true);
                    Thread.Sleep(Math.Min(8000, 1000 * (attempt + 1)));
                    attempt++; continue;
                }
                catch (IOException)
                {
                    // A broken stream keeps what was written, so the next pass or a later call
                    // resumes from the current file length.
                    if (attempt >= Retries) throw new AuthException("network", "การดาวน์โหลดขาดหาย กดดาวน์โหลดอีกครั้งเพื่อทำต่อจากเดิม", true);
                    Thread.Sleep(Math.Min(8000, 1000 * (attempt + 1)));
                    attempt++; continue;
                }
                // The stream ended without error. If the server sent fewer bytes than expected,
                // another pass resumes at once, with no sleep, and still counts as an attempt.
                long final = File.Exists(part) ? new FileInfo(part).Length : 0;
                if (final >= r.SizeBytes) break;                // complete
                if (attempt >= Retries) throw new AuthException("network", "การดาวน์โหลดขาดหาย กดดาวน์โหลดอีกครั้งเพื่อทำต่อจากเดิม", true);
                attempt++;
            }
        }

        /// <summary>
        /// Turns an HTTP error body into an `AuthException`. The code defaults to
        /// `http_&lt;status&gt;`; if the body parses as a JSON object, its `code` and `message` are
        /// used instead. A parse failure is ignored, and an empty message falls back to the Thai
        /// text for the code.
        /// </summary>
        private static AuthException WorkerError(int status, string text)
        {
            string code = "http_" + status, message = null;
            try
            {
                var o = Storage.Json.DeserializeObject(text) as Dictionary<string, object>;
                if (o != null) { code = OnlineConfig.Str(o, "code"); message = OnlineConfig.Str(o, "message"); }
            }
            catch { }
            if (string.IsNullOrEmpty(message)) message = SupabaseAuthClient.ThaiMessage(code, status, null);
            return new AuthException(code, message, false, status);
        }

        /// <summary>
        /// Progress callbacks are optional; a null callback makes every report a no-op.
        /// </summary>
        private static void Report(Action<TransferProgress> p, string phase, long done, long total, double bps)
        {
            if (p != null) p(new TransferProgress { Phase = phase, Done = done, Total = total, BytesPerSecond = bps });
        }

        // ---------------- publish (admin) ----------------
        public ReleaseInfo Publish(AuthSession s, string gameId, string title, decimal price,
            string version, string exeFile, string notes, Action<TransferProgress> progress, CancellationToken ct)
        {
            if (!Available) throw new AuthException("downloads_off", Problem, false);
            // Inputs are trimmed before validation, so surrounding spaces neither fail the regexes
            // nor reach the object key.
            gameId = (gameId ?? "").Trim(); version = (version ?? "").Trim(); title = (title ?? "").Trim();
            if (!IdRe.IsMatch(gameId)) throw new AuthException("bad_input", "รหัสเกมต้องเป็นตัวพิมพ์เล็ก a-z ตัวเลข . _ - (ยาวไม่เกิน 64)", false);
            if (!VersionRe.IsMatch(version)) throw new AuthException("bad_input", "เวอร์ชันต้องเป็น A-Z a-z 0-9 . _ - เช่น 1.0.3", false);
            if (title.Length < 1 || title.Length > 80) throw new AuthException("bad_input", "ชื่อเกมต้องยาว 1–80 ตัวอักษร", false);
            if (price < 0) throw new AuthException("bad_input", "ราคาต้องไม่ติดลบ", false);
            if (!File.Exists(exeFile) || !exeFile.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new AuthException("bad_input", "กรุณาเลือกไฟล์ .exe ของเกม", false);
            // The whole folder holding the exe is zipped, and only the exe's file name is stored
            // as the entry, relative to the install folder.
            string folder = Path.GetDirectoryName(Path.GetFullPath(exeFile));
            string entry = Path.GetFileName(exeFile);
            string storeDir = Path.Combine(DownloadsDir, "publish");
            Directory.CreateDirectory(storeDir);
            // The build zip sits under Downloads/publish and is deleted in the `finally` whether
            // publishing succeeds or fails.
            string zip = Path.Combine(storeDir, gameId + "-" + version + ".zip");
            try
            {
                GameInstaller.ZipFolder(folder, zip, progress, ct);
                Report(progress, "กำลังตรวจไฟล์", 0, 0, 0);
                var r = new ReleaseInfo
                {
                    GameId = gameId, Title = title, PriceThb = price, Version = version, ExePath = entry,
                    Notes = notes ?? "", SizeBytes = new FileInfo(zip).Length, Sha256 = GameInstaller.Sha256File(zip, ct)
                };
                // For example, id `demo` and version `1.0` give `games/demo/1.0/demo-1.0.zip`.
                r.ObjectKey = "games/" + gameId + "/" + version + "/" + gameId + "-" + version + ".zip";
                Upload(s, zip, r.ObjectKey, progress, ct);
                Report(progress, "กำลังบันทึกเวอร์ชัน", 0, 0, 0);
                login.EnsureFresh(s);
                // The release is recorded only after `Upload` completes, so a failed upload never
                // leaves a published release pointing at a missing object.
                login.Client.PublishRelease(s, r);
                return r;
            }
            finally { try { if (File.Exists(zip)) File.Delete(zip); } catch (IOException) { } }
        }

        /// <summary>
        /// Opens an upload session, sends the file in numbered parts from 1, and completes the
        /// session with the list of part numbers and etags. For example, a 120 MiB file with 50 MiB
        /// parts sends parts 1 and 2 of 50 MiB and part 3 of 20 MiB. An empty file sends no parts
        /// and completes with an empty list.
        /// </summary>
        private void Upload(AuthSession s, string file, string key, Action<TransferProgress> progress, CancellationToken ct)
        {
            login.EnsureFresh(s);
            var created = Json("POST", "/v1/admin/upload/create", new Dictionary<string, object> { { "key", key } }, s);
            string uploadId = OnlineConfig.Str(created, "uploadId");
            var parts = new List<object>();
            long total = new FileInfo(file).Length, sent = 0;
            DateTime start = DateTime.UtcNow;
            try
            {
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    int n = 1;
                    while (sent < total)
                    {
                        long size = Math.Min(PartSize, total - sent);
                        Dictionary<string, object> resp = null;
                        int attempt = 0;
                        while (true)
                        {
                            ct.ThrowIfCancellationRequested();
                            // The stream is rewound to the part's start before each attempt, so a
                            // retry resends the same bytes.
                            fs.Position = sent;
                            try { resp = PutPart(s, key, uploadId, n, fs, size, sent, total, start, progress, ct); break; }
                            catch (AuthException ex) { if (!ex.IsNetwork || attempt >= Retries) throw; Thread.Sleep(Math.Min(8000, 1000 * (attempt + 1))); }
                            attempt++;
                        }
                        // The etag from each part reply is collected in order for the complete
                        // call.
                        parts.Add(new Dictionary<string, object> { { "partNumber", n }, { "etag", OnlineConfig.Str(resp, "etag") } });
                        sent += size; n++;
                    }
                }
                Json("POST", "/v1/admin/upload/complete",
                    new Dictionary<string, object> { { "key", key }, { "uploadId", uploadId }, { "parts", parts } }, s);
            }
            catch
            {
                // Any failure, cancellation included, tries to abort the session. An abort error
                // is swallowed so the original exception is the one rethrown.
                try { Json("POST", "/v1/admin/upload/abort", new Dictionary<string, object> { { "key", key }, { "uploadId", uploadId } }, s); }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Streams exactly `size` bytes from the file's current position as one PUT, with write
        /// buffering off, so the part is not held in memory. It returns the worker's JSON reply,
        /// which carries the part's etag.
        /// </summary>
        private Dictionary<string, object> PutPart(AuthSession s, string key, string uploadId, int n,
            FileStream fs, long size, long offset, long total, DateTime started, Action<TransferProgress> progress, CancellationToken ct)
        {
            login.EnsureFresh(s);
            var req = (HttpWebRequest)WebRequest.Create(workerUrl + "/v1/admin/upload/part?key=" + Uri.EscapeDataString(key)
                + "&uploadId=" + Uri.EscapeDataString(uploadId) + "&part=" + n.ToString(System.Globalization.CultureInfo.InvariantCulture));
            req.Method = "PUT"; req.Timeout = 120000; req.ReadWriteTimeout = 120000;
            req.UserAgent = "JalneTix/1.1"; req.KeepAlive = false; req.ContentType = "application/octet-stream";
            req.ContentLength = size; req.AllowWriteStreamBuffering = false;
            // `Expect100Continue` is turned off, so the body is sent without first waiting for a
            // 100 Continue reply.
            req.ServicePoint.Expect100Continue = false;
            req.Headers["Authorization"] = "Bearer " + s.AccessToken;
            byte[] buf = new byte[81920];
            try
            {
                using (var net = req.GetRequestStream())
                {
                    long remaining = size; DateTime last = DateTime.MinValue;
                    while (remaining > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        int r = fs.Read(buf, 0, (int)Math.Min(buf.Length, remaining));
                        // A file that ends before the declared length would leave the request
                        // short. The exception is caught below and becomes a retryable network
                        // error.
                        if (r <= 0) throw new IOException("อ่านไฟล์ไม่ครบ");
                        net.Write(buf, 0, r); remaining -= r;
                        if ((DateTime.UtcNow - last).TotalMilliseconds > 200)
                        {
                            // Overall progress is this part's start offset plus the bytes sent so
                            // far, and speed is measured from the start of the whole upload, not
                            // of this part.
                            last = DateTime.UtcNow; long done = offset + size - remaining;
                            Report(progress, "กำลังอัปโหลด", done, total, done / Math.Max(0.001, (DateTime.UtcNow - started).TotalSeconds));
                        }
                    }
                }
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return Storage.Json.DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object>;
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                if (resp == null) throw new AuthException("network", SupabaseAuthClient.ThaiMessage("network", 0, null), true);
                using (resp)
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    throw WorkerError((int)resp.StatusCode, sr.ReadToEnd());
            }
            catch (IOException) { throw new AuthException("network", "การอัปโหลดขาดหาย", true); }
        }

        /// <summary>
        /// Shared request helper for worker JSON calls. A null body sends no content, as GET
        /// requests need. A reply that isn't a JSON object becomes an empty dictionary, so callers'
        /// field reads don't see null. HTTP errors go through `WorkerError`, and no-response
        /// failures become retryable network errors.
        /// </summary>
        private Dictionary<string, object> Json(string method, string path, Dictionary<string, object> body, AuthSession s)
        {
            login.EnsureFresh(s);
            var req = (HttpWebRequest)WebRequest.Create(workerUrl + path);
            req.Method = method; req.Timeout = 30000; req.ReadWriteTimeout = 30000;
            req.UserAgent = "JalneTix/1.1"; req.KeepAlive = false;
            req.ServicePoint.Expect100Continue = false;
            req.Headers["Authorization"] = "Bearer " + s.AccessToken;
            byte[] data = body == null ? null : Encoding.UTF8.GetBytes(Storage.Json.Serialize(body));
            if (data != null)
            {
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = data.Length;
            }
            try
            {
                if (data != null) using (var net = req.GetRequestStream()) net.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return Storage.Json.DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                if (resp == null) throw new AuthException("network", SupabaseAuthClient.ThaiMessage("network", 0, null), true);
                using (resp)
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    throw WorkerError((int)resp.StatusCode, sr.ReadToEnd());
            }
        }

        /// <summary>
        /// Unauthenticated probe with no token refresh. It returns null when no worker is set up,
        /// the raw body on success, and throws with the status code on an HTTP error.
        /// </summary>
        public string Health()
        {
            if (workerUrl == null) return null;
            var req = (HttpWebRequest)WebRequest.Create(workerUrl + "/v1/health");
            req.Timeout = 15000; req.KeepAlive = false;
            try { using (var resp = (HttpWebResponse)req.GetResponse()) using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd(); }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                if (resp == null) throw new AuthException("network", SupabaseAuthClient.ThaiMessage("network", 0, null), true);
                using (resp) throw new AuthException("http_" + (int)resp.StatusCode, "เซิร์ฟเวอร์ดาวน์โหลดตอบ HTTP " + (int)resp.StatusCode, false, (int)resp.StatusCode);
            }
        }

        public MembershipInfo GetMembership(AuthSession s)
        {
            login.EnsureFresh(s);
            try { return login.Client.GetMembership(s); }
            catch (AuthException ex) { throw Membership.Friendly(ex); }
        }

        /// <summary>(admin) Grant an account membership for a number of days. Rejects non-email input.</summary>
        public DateTime? GrantMembership(AuthSession s, string email, int days, string note)
        {
            email = (email ?? "").Trim();
            if (!Membership.EmailRe.IsMatch(email)) throw new AuthException("bad_input", "กรุณาใส่อีเมลของบัญชีให้ถูกต้อง", false);
            // Days must be between 1 and 366 inclusive; 0 and negative values are rejected before
            // any request is sent.
            if (days < 1 || days > 366) throw new AuthException("bad_input", "จำนวนวันต้องอยู่ระหว่าง 1–366", false);
            login.EnsureFresh(s);
            try { return login.Client.GrantMembership(s, email, days, note); }
            catch (AuthException ex) { throw Membership.Friendly(ex); }
        }

        public void RevokeMembership(AuthSession s, string email, string note)
        {
            email = (email ?? "").Trim();
            if (!Membership.EmailRe.IsMatch(email)) throw new AuthException("bad_input", "กรุณาใส่อีเมลของบัญชีให้ถูกต้อง", false);
            login.EnsureFresh(s);
            try { login.Client.RevokeMembership(s, email, note); }
            catch (AuthException ex) { throw Membership.Friendly(ex); }
        }

        /// <summary>Request a PromptPay QR for the monthly membership plan. Accepts a PNG QR image
        /// and/or a hosted Stripe page from the worker.</summary>
        public PaymentStart StartPayment(AuthSession s)
        {
            return StartPayment(s, "monthly");
        }

        public PaymentStart StartPayment(AuthSession s, string plan)
        {
            if (!Available) throw new AuthException("downloads_off", Problem, false);
            // Only the two known plan names are sent; anything else fails locally.
            if (plan != "monthly" && plan != "yearly")
                throw new AuthException("bad_plan", "แพ็กสมาชิกไม่ถูกต้อง", false);
            var d = Json("POST", "/v1/pay/promptpay", new Dictionary<string, object> { { "plan", plan } }, s);
            string paymentId = OnlineConfig.Str(d, "paymentId");
            // The payment id is checked before it is returned, because later status and cancel
            // calls put it into a URL.
            if (!Membership.PaymentIdRe.IsMatch(paymentId)) throw new AuthException("bad_response", "เซิร์ฟเวอร์ตอบกลับรายการชำระเงินไม่ถูกต้อง", false);
            byte[] png = null;
            string pngB64 = OnlineConfig.Str(d, "qrImageBase64");
            // A missing or malformed base64 QR leaves `png` null, so only the hosted page can
            // satisfy the check below.
            try { if (pngB64.Length > 0) png = Convert.FromBase64String(pngB64); } catch (FormatException) { png = null; }
            // The decoded bytes must begin with the PNG file signature (137, 'P', 'N', 'G') and be
            // at least 8 bytes long; otherwise they are dropped.
            if (png != null && (png.Length < 8 || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71)) png = null;
            string hosted = OnlineConfig.Str(d, "hostedUrl");
            if (!SafeStripeUrl(hosted)) hosted = ""; // fail closed: only Stripe pages are kept
            // At least one payment route must survive filtering, either a valid PNG or an allowed
            // hosted URL.
            if (png == null && hosted == "") throw new AuthException("bad_response", "เซิร์ฟเวอร์ไม่ได้ส่ง QR ชำระเงินมา ลองใหม่ภายหลัง", false);
            // Defaults to 15 minutes; never trust more than 60 minutes from the response.
            int satang, daysGranted;
            // `TryParse` leaves 0 on failure, so a missing amount or day count shows as 0, not an
            // error.
            int.TryParse(OnlineConfig.Str(d, "amountSatang"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out satang);
            int.TryParse(OnlineConfig.Str(d, "days"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out daysGranted);
            DateTime expires = Membership.Time(OnlineConfig.Str(d, "expiry")) ?? DateTime.UtcNow.AddMinutes(15);
            if (expires > DateTime.UtcNow.AddMinutes(60)) expires = DateTime.UtcNow.AddMinutes(60);
            return new PaymentStart
            {
                PaymentId = paymentId, QrPng = png, QrData = OnlineConfig.Str(d, "qrData"), HostedUrl = hosted,
                ExpiresUtc = expires,
                AmountSatang = satang, Days = daysGranted,
                Plan = plan, Test = Membership.Bool(d, "test")
            };
        }

        /// <summary>True only for an HTTPS URL without user info on stripe.com or a subdomain of it.</summary>
        public static bool SafeStripeUrl(string u)
        {
            Uri parsed;
            if (string.IsNullOrEmpty(u) || !Uri.TryCreate(u, UriKind.Absolute, out parsed)) return false;
            if (parsed.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(parsed.UserInfo)) return false;
            string host = parsed.Host.ToLowerInvariant();
            return host == "stripe.com" || host.EndsWith(".stripe.com", StringComparison.Ordinal);
        }

        /// <summary>Payment status as reported by the worker.</summary>
        public PaymentResult PaymentStatus(AuthSession s, string paymentId)
        {
            // The id is validated before being escaped into the query string.
            if (!Membership.PaymentIdRe.IsMatch(paymentId ?? "")) throw new AuthException("bad_input", "รายการชำระเงินไม่ถูกต้อง", false);
            var d = Json("GET", "/v1/pay/status?id=" + Uri.EscapeDataString(paymentId), null, s);
            return ToResult(d);
        }

        /// <summary>Ask the worker to cancel a PromptPay charge.</summary>
        public PaymentResult CancelPayment(AuthSession s, string paymentId)
        {
            if (!Membership.PaymentIdRe.IsMatch(paymentId ?? "")) throw new AuthException("bad_input", "รายการชำระเงินไม่ถูกต้อง", false);
            var d = Json("POST", "/v1/pay/cancel", new Dictionary<string, object> { { "id", paymentId } }, s);
            return ToResult(d);
        }

        private static PaymentResult ToResult(Dictionary<string, object> d)
        {
            // Status is uppercased so comparisons don't depend on case. An empty status becomes
            // `UNKNOWN`, and `Until` stays null when the time can't be parsed.
            string st = OnlineConfig.Str(d, "status").ToUpperInvariant();
            return new PaymentResult { Status = st == "" ? "UNKNOWN" : st, Until = Membership.Time(OnlineConfig.Str(d, "until")) };
        }

        /// <summary>Request a launch ticket for a game from the worker.</summary>
        public string PlayTicket(AuthSession s, string gameId)
        {
            if (!Available) throw new AuthException("downloads_off", Problem, false);
            if (!IdRe.IsMatch(gameId ?? "")) throw new AuthException("bad_game", "รหัสเกมไม่ถูกต้อง", false);
            var d = Json("POST", "/v1/ticket", new Dictionary<string, object> { { "gameId", gameId } }, s);
            var t = OnlineConfig.Str(d, "ticket");
            // The worker's ticket must match `TicketRe` before it is handed to the caller.
            if (!Membership.TicketRe.IsMatch(t)) throw new AuthException("bad_response", "เซิร์ฟเวอร์ตอบกลับตั๋วเปิดเกมไม่ถูกต้อง", false);
            return t;
        }

        /// <summary>(admin) Initialise the worker's launch key and return its public part.</summary>
        public LaunchKeyInfo AdminInit(AuthSession s)
        {
            if (!Available) throw new AuthException("downloads_off", Problem, false);
            var d = Json("POST", "/v1/admin/init", new Dictionary<string, object>(), s);
            string x = OnlineConfig.Str(d, "x");
            // 43 base64url characters without padding encode exactly 32 bytes. The key id is not
            // validated.
            if (!Regex.IsMatch(x, "^[A-Za-z0-9_-]{43}$")) throw new AuthException("bad_response", "เซิร์ฟเวอร์ตอบกลับกุญแจไม่ถูกต้อง", false);
            return new LaunchKeyInfo { Kid = OnlineConfig.Str(d, "kid"), X = x, Payments = Membership.Bool(d, "payments") };
        }

        /// <summary>(admin) Upload a new signed launcher build and publish it.</summary>
        public LauncherRelease PublishLauncher(AuthSession s, string exeFile, string version, string notes,
            Func<LauncherRelease, string> sign, Action<TransferProgress> progress, CancellationToken ct)
        {
            if (!Available) throw new AuthException("downloads_off", Problem, false);
            if (!LauncherUpdater.VersionRe.IsMatch(version ?? "")) throw new AuthException("bad_input", "เวอร์ชันต้องเป็นตัวเลข เช่น 1.4.0", false);
            notes = (notes ?? "").Trim();
            if (notes.Length > 2000) throw new AuthException("bad_input", "หมายเหตุยาวเกิน 2000 ตัวอักษร", false);
            if (!File.Exists(exeFile)) throw new AuthException("bad_input", "ไม่พบไฟล์โปรแกรม", false);
            // The exe is copied to a uniquely named temp file, so the hash, the size and the
            // uploaded bytes all come from one snapshot even if the source file changes meanwhile.
            string workCopy = Path.Combine(Path.GetTempPath(), "JalneTix-publish-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(exeFile, workCopy, true);
            try
            {
                var rel = new LauncherRelease
                {
                    Version = version, Sha256 = GameInstaller.Sha256File(workCopy, ct),
                    Size = new FileInfo(workCopy).Length, Notes = notes
                };
                // 67108864 is 64 MiB; larger builds are rejected after hashing but before signing
                // or uploading.
                if (rel.Size > 67108864L) throw new AuthException("bad_input", "ไฟล์ใหญ่เกินไป", false);
                // The caller's signer receives the release with version, hash, size and notes
                // already set, and its return value becomes the signature sent to the worker.
                rel.Signature = sign(rel);

                // For example, version 1.4.0 is stored under "launcher/1.4.0/JalneTix.exe".
                string key = "launcher/" + version + "/JalneTix.exe";
                Upload(s, workCopy, key, progress, ct);
                // Metadata is published only after the file upload completes, and the worker must
                // echo the same version or the call fails.
                var result = Json("POST", "/v1/admin/launcher/publish", new Dictionary<string, object>
                {
                    { "version", rel.Version }, { "sha256", rel.Sha256 }, { "size", rel.Size },
                    { "notes", rel.Notes }, { "signature", rel.Signature }
                }, s);
                if (OnlineConfig.Str(result, "version") != version) throw new AuthException("bad_response", "เซิร์ฟเวอร์ตอบกลับไม่ถูกต้อง", false);
                return rel;
            }
            finally { try { File.Delete(workCopy); } catch (Exception) { } }
        }
    }
}
