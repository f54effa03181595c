using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using static ObvoRia.Storage;

namespace ObvoRia
{
    /// <summary>A signed launcher build as the Worker lists it.</summary>
    public class LauncherRelease
    {
        public string Version { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string Notes { get; set; }
        public string Signature { get; set; }
        public string Published { get; set; }
    }

    /// <summary>
    /// Launcher self-update. The binary is never trusted because it is
    /// somewhere we downloaded it from: it is trusted because the release
    /// record is signed by a key pinned INSIDE the currently installed exe.
    /// The Worker and its KV are treated as hostile relay, exactly like the
    /// game downloads - their own hashes prove nothing.
    /// </summary>
    public class LauncherUpdater
    {
        /// <summary>
        /// The launcher's hardcoded release public key. The matching private
        /// key lives ONLY in the release device's own Windows key store
        /// (container JalneTix-Release-v1, created by KeyInitCommand)
        /// and is created non-exportable. Replacing this value
        /// means shipping a new launcher signed with the old key.
        /// </summary>
        public const string TrustedKeyXml =
            "<RSAKeyValue><Modulus>xqoeGIFpzzDbOwvY4yavSjWTzQGVKbYRBw0BxqyGgX1WQx7ubmiqL4HYyxsfFBYl7CFHo34hcvUO59l9WXdBCh1QqJH3792a1phjRsYi3HfWXS85ErabGmWCZqgEkKHcqd6gRSeLOMUg8MV5ldrsHX9tW5gTUunILOzVBjHReYLxrxt9S85WqUKdqPEWG9NEzB1YvtiD+4CgQkVHd0Sjj1C9bUVkojOxlSaO3ZT/cKUnpzESukDZeWX8fhpq1amf3Kl75WgoHzdZV9WEOAQn79XKulDnfjy5wBFpyqsvOSlI/90z0UQgTmfuD+mlD3IxLdgDnsNPB81mV/X5myJmwmLw4rcDC6H6mWiJt1m5kWgLUXz0tyJJrccgv7iYI6dO758h/zNuacICkj002qJoQXRtUpTEAWJtIZTvCTh5gEI35F3fRXUKP0K0ipElhoTPwyJtKuU07fnimOflVLxR6a3PP0gbHJ/qdnT/QZGIUX3WFal1Pt65xFlOwpztvRl5</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>RSA-3072 keys live in this CSP container.</summary>
        public const string KeyContainer = "JalneTix-Release-v1";
        const int ProvRsaAes = 24;

        /// <summary>Largest accepted installer. Set above any real launcher build; the client refuses anything bigger.</summary>
        public const long MaxBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Two to four parts of 1 to 4 digits each keeps every part within int for Num.
        /// </summary>
        public static readonly Regex VersionRe = new Regex(@"^[0-9]{1,4}(\.[0-9]{1,4}){1,3}$");
        /// <summary>
        /// Lowercase hex only, exactly 64 characters.
        /// </summary>
        static readonly Regex ShaRe = new Regex(@"^[0-9a-f]{64}$");

        readonly string workerUrl;
        readonly string trustedKey;

        public LauncherUpdater(string workerUrl, string trustedKeyXml)
        {
            // An empty URL becomes null so Available is false; trimming '/' keeps the joined
            // request paths free of double slashes.
            this.workerUrl = string.IsNullOrEmpty(workerUrl) ? null : workerUrl.TrimEnd('/');
            // A null key becomes "", which makes KeyReady false instead of throwing.
            trustedKey = trustedKeyXml ?? "";
        }

        public static LauncherUpdater FromConfig(OnlineConfig c)
            => new LauncherUpdater(c != null && c.DownloadsUsable ? c.DownloadUrl : null, TrustedKeyXml);

        /// <summary>
        /// This only checks that a Modulus element is present; VerifySignature still rejects a key
        /// that does not load.
        /// </summary>
        public bool KeyReady => trustedKey.IndexOf("<Modulus>", StringComparison.Ordinal) >= 0;
        public bool Available => workerUrl != null && KeyReady;

        // ------------------------------------------------------------- versions

        /// <summary>Numeric dotted-version compare: -1 older, 0 equal, 1 newer. "1.10.0" is newer than "1.9.9".</summary>
        public static int Compare(string a, string b)
        {
            // A null version becomes one empty part that counts as 0, and missing parts count as
            // 0, so "1.2" equals "1.2.0".
            var x = (a ?? "").Split('.');
            var y = (b ?? "").Split('.');
            int n = Math.Max(x.Length, y.Length);
            for (int i = 0; i < n; i++)
            {
                int xi = i < x.Length ? Num(x[i]) : 0;
                int yi = i < y.Length ? Num(y[i]) : 0;
                if (xi != yi) return xi < yi ? -1 : 1;
            }
            return 0;
        }

        static int Num(string s)
        {
            int v;
            // NumberStyles.None rejects signs and spaces; a part that is not a number or overflows
            // int counts as 0, so "1.x" equals "1.0".
            return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        public static bool IsNewer(LauncherRelease r, string current)
            => r != null && Compare(r.Version, current) > 0;

        // -------------------------------------------------------------- signing

        /// <summary>
        /// Canonical bytes that are signed. The Worker re-creates the identical
        /// string before storing, and the installed exe re-creates it again to
        /// verify - so all three always agree, while the Worker can never sign.
        /// </summary>
        public static byte[] Message(LauncherRelease r)
            => Encoding.UTF8.GetBytes(
                "JalneTix-update-v1" + "\n" +
                r.Version + "\n" +
                r.Sha256 + "\n" +
                r.Size.ToString(CultureInfo.InvariantCulture) + "\n" +
                (r.Notes ?? ""));

        /// <summary>Verify a release against the public key embedded in this exe.</summary>
        public static bool VerifySignature(LauncherRelease r, string publicKeyXml)
        {
            if (r == null || string.IsNullOrEmpty(publicKeyXml)) return false;
            byte[] sig;
            // A missing signature decodes to zero bytes, which the length bound below rejects.
            try { sig = Convert.FromBase64String(r.Signature ?? ""); }
            catch (FormatException) { return false; }
            // A raw RSA-3072 signature is exactly 384 bytes. Bounded so a
            // hostile relay cannot make us allocate or chew on anything odd.
            if (sig.Length < 256 || sig.Length > 1024) return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider(new CspParameters(ProvRsaAes)))
                {
                    // The key here is temporary, so it must not stay in the CSP after Dispose.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    // Any parsable key under 3072 bits is refused, so a weaker embedded key makes
                    // every release fail.
                    if (rsa.KeySize < 3072) return false;
                    // VerifyData hashes Message(r) with SHA-256 itself and must use the same
                    // algorithm name as Sign.
                    return rsa.VerifyData(Message(r), CryptoConfig.MapNameToOID("SHA256"), sig);
                }
            }
            catch (CryptographicException) { return false; }
        }

        /// <summary>Sign with a private RSA key (used only on the release host).</summary>
        public static string Sign(RSACryptoServiceProvider rsa, LauncherRelease r)
            => Convert.ToBase64String(rsa.SignData(Message(r), CryptoConfig.MapNameToOID("SHA256")));

        // --------- release signing (release device only, operator's own account)

        static CspParameters Csp(bool mustExist)
            => new CspParameters(ProvRsaAes, null, KeyContainer)
               { Flags = mustExist ? CspProviderFlags.UseExistingKey : CspProviderFlags.UseNonExportableKey };

        /// <summary>Is a release-signing key present on this device?</summary>
        public static bool HasSigningKey()
        {
            try
            {
                // UseExistingKey makes the constructor throw CryptographicException when the
                // container does not exist, rather than quietly creating a fresh key; the catch
                // turns that into false.
                using (var rsa = new RSACryptoServiceProvider(Csp(true)))
                {
                    // Keeping PersistKeyInCsp true is what stops Dispose from deleting the stored
                    // release key; setting it false here would erase the container.
                    rsa.PersistKeyInCsp = true;
                    return rsa.KeySize >= 3072;
                }
            }
            catch (CryptographicException) { return false; }
        }

        /// <summary>Create the release keypair once. The private half stays in this device's own Windows store.</summary>
        public static string InitSigningKey()
        {
            // An existing key is reused, so running key-init again never replaces the key that
            // shipped launchers already trust.
            if (HasSigningKey()) return PublicKeyOfSigningKey();
            // UseNonExportableKey means ToXmlString(true) cannot later pull out the private half.
            using (var rsa = new RSACryptoServiceProvider(3072, Csp(false)))
            {
                rsa.PersistKeyInCsp = true;
                return rsa.ToXmlString(false); // public half only
            }
        }

        /// <summary>The PUBLIC half to embed into the launcher source.</summary>
        public static string PublicKeyOfSigningKey()
        {
            using (var rsa = new RSACryptoServiceProvider(Csp(true)))
            {
                rsa.PersistKeyInCsp = true;
                return rsa.ToXmlString(false);
            }
        }

        public static string SignWithStoredKey(LauncherRelease r)
        {
            using (var rsa = new RSACryptoServiceProvider(Csp(true)))
            {
                rsa.PersistKeyInCsp = true;
                // The signature is checked against TrustedKeyXml below before it is returned.
                var sig = Sign(rsa, r);
                // Belt-and-braces: never publish a release this launcher would reject.
                if (TrustedKeyXml.Length > 0 && !VerifySignature(
                        new LauncherRelease { Version = r.Version, Sha256 = r.Sha256, Size = r.Size, Notes = r.Notes, Signature = sig },
                        TrustedKeyXml))
                    throw new AuthException("wrong_key",
                        "กุญแจเซ็นอัปเดตในเครื่องนี้ไม่ตรงกับกุญแจที่ฝังในโปรแกรม จึงเผยแพร่ไม่ได้ (ต้องเผยแพร่จากเครื่องแอดมินเครื่องเดิม)", false, 0);
                return sig;
            }
        }

        // --------------------------------------------------------------- client

        /// <summary>The newest signed release the Worker offers, or null if none is published.</summary>
        /// <remarks>
        /// Asks ONLY the ObvoRia Worker. Every release in the list is verified
        /// against the key embedded in THIS executable, which an attacker at the
        /// CDN/KV/registry layer does not have - so nothing the relay serves can
        /// make this return a release that is not really ours.
        /// </remarks>
        public LauncherRelease Latest()
        {
            if (!Available) throw new AuthException("updates_off", "ยังไม่ได้ตั้งค่าระบบอัปเดตโปรแกรม", false, 0);

            var req = (HttpWebRequest)WebRequest.Create(workerUrl + "/v1/launcher/latest");
            req.Timeout = 15000; req.ReadWriteTimeout = 15000; req.KeepAlive = false;
            req.UserAgent = "JalneTix/1.5.0";

            string text;
            try
            {
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var rd = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    text = Limit(rd, 256 * 1024);
            }
            catch (WebException ex)
            {
                var res = ex.Response as HttpWebResponse;
                if (res == null) throw new AuthException("network", SupabaseAuthClient.ThaiMessage("network", 0, null), true);
                using (res)
                {
                    // 404 means nothing is published yet, so callers get null rather than an
                    // error.
                    if (res.StatusCode == HttpStatusCode.NotFound) return null; // Worker has never published
                    throw new AuthException("http_" + (int)res.StatusCode, "เซิร์ฟเวอร์อัปเดตตอบ HTTP " + (int)res.StatusCode, false, (int)res.StatusCode);
                }
            }
            return Parse(text, trustedKey);
        }

        static string Limit(StreamReader rd, int max)
        {
            // The buffer is one char larger than max, so an over-long body is detected without
            // reading the rest. With max 262144, filling all 262145 slots throws.
            var buf = new char[max + 1];
            int total = 0, n;
            while (total < buf.Length && (n = rd.Read(buf, total, buf.Length - total)) > 0) total += n;
            // This throws only when the body is longer than max; a body of exactly max is
            // accepted.
            if (total > max) throw new AuthException("bad_response", "ข้อมูลอัปเดตใหญ่ผิดปกติ", false, 0);
            return new string(buf, 0, total);
        }

        public static LauncherRelease Parse(string text, string trustedKeyXml)
        {
            Dictionary<string, object> o = null;
            // Any parse failure, or JSON that is not an object, ends as null and becomes
            // bad_response.
            try { o = Json.DeserializeObject(text) as Dictionary<string, object>; } catch (Exception) { }
            if (o == null) throw new AuthException("bad_response", "ข้อมูลอัปเดตจากเซิร์ฟเวอร์ไม่ถูกต้อง", false, 0);

            long size;
            // A missing, signed or non-numeric size leaves 0, which the Size check below rejects.
            long.TryParse(OnlineConfig.Str(o, "size"), NumberStyles.None, CultureInfo.InvariantCulture, out size);
            var r = new LauncherRelease
            {
                Version = OnlineConfig.Str(o, "version"),
                Sha256 = OnlineConfig.Str(o, "sha256"),
                Size = size,
                Notes = OnlineConfig.Str(o, "notes"),
                Signature = OnlineConfig.Str(o, "signature"),
                Published = OnlineConfig.Str(o, "published")
            };
            // Shape checks run before the signature check, so RSA work is done only on well-formed
            // records.
            if (!VersionRe.IsMatch(r.Version) || !ShaRe.IsMatch(r.Sha256)
                || r.Size <= 0 || r.Size > MaxBytes || r.Notes.Length > 2000)
                throw new AuthException("bad_response", "ข้อมูลอัปเดตจากเซิร์ฟเวอร์ไม่ถูกต้อง", false, 0);

            // THE trust decision: a record whose signature does not verify
            // under the key inside this exe never reaches the user.
            if (!VerifySignature(r, trustedKeyXml))
                throw new AuthException("bad_signature",
                    "อัปเดตบนเซิร์ฟเวอร์ไม่มีลายเซ็นที่ถูกต้องของ ObvoRia จึงไม่ติดตั้ง (อาจถูกปลอมแปลง)", false, 0);
            return r;
        }

        /// <summary>
        /// Download the installer to a sibling file and confirm size + SHA-256 + MZ.
        /// Set <paramref name="exePath"/> to the CURRENT exe: the .new file is put
        /// next to it so the Swap can never run across two drives. (Renaming a
        /// running exe on Windows itself is allowed - only writing/deleting it
        /// is blocked, and Swap never does either.)
        /// </summary>
        public string Download(LauncherRelease r, string exePath, Action<TransferProgress> progress, CancellationToken ct)
        {
            // The record passed in may not come from Parse, so it is verified again here.
            if (!Available) throw new AuthException("updates_off", "ยังไม่ได้ตั้งค่าระบบอัปเดตโปรแกรม", false, 0);
            // Verify the record itself before a single byte is fetched.
            if (!VerifySignature(r, trustedKey))
                throw new AuthException("bad_signature", "ลายเซ็นอัปเดตไม่ถูกต้อง", false, 0);

            // The .new file sits beside the exe so Swap's File.Move stays on one volume.
            string tmp = exePath + ".new";
            // This clears a stale file from an earlier attempt; CreateNew below throws if one
            // remains.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }

            // r.Version is covered by the signature just checked, and after Parse it holds only
            // digits and dots.
            var req = (HttpWebRequest)WebRequest.Create(workerUrl + "/v1/launcher/download/" + r.Version);
            req.Timeout = 30000; req.ReadWriteTimeout = 60000; req.KeepAlive = false;
            req.UserAgent = "JalneTix/1.5.0";

            try
            {
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var stream = res.GetResponseStream())
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buf = new byte[81920];
                    long got = 0; int n;
                    var start = DateTime.UtcNow;
                    DateTime lastReport = DateTime.MinValue;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        got += n;
                        // This check comes before the write, so the file never grows past r.Size
                        // bytes.
                        if (got > r.Size) throw new AuthException("bad_file", "ไฟล์อัปเดตใหญ่กว่าที่ระบุ", false, 0);
                        fs.Write(buf, 0, n);
                        // Progress is reported at most once per 200 ms.
                        if (progress != null && (DateTime.UtcNow - lastReport).TotalMilliseconds > 200)
                        {
                            lastReport = DateTime.UtcNow;
                            progress(new TransferProgress
                            {
                                Phase = "กำลังดาวน์โหลดอัปเดต",
                                Done = got, Total = r.Size,
                                BytesPerSecond = got / Math.Max(0.001, (DateTime.UtcNow - start).TotalSeconds)
                            });
                        }
                    }
                }
                // Checks run after the write stream is closed, so the length and hash see every
                // byte.
                var fi = new FileInfo(tmp);
                if (fi.Length != r.Size) throw new AuthException("bad_file", "ไฟล์อัปเดตไม่ครบ ลองใหม่อีกครั้ง", true, 0);
                // This is an exact string compare, so the hash must be in the same case as ShaRe
                // requires.
                if (GameInstaller.Sha256File(tmp, ct) != r.Sha256)
                    throw new AuthException("bad_file", "ไฟล์อัปเดตไม่ตรงกับลายเซ็น จึงไม่ติดตั้ง", false, 0);
                // The MZ header check runs only after size and hash have matched.
                using (var fs = File.OpenRead(tmp))
                    if (fs.ReadByte() != 'M' || fs.ReadByte() != 'Z')
                        throw new AuthException("bad_file", "ไฟล์อัปเดตไม่ใช่โปรแกรม Windows", false, 0);
                return tmp;
            }
            catch (WebException ex)
            {
                TryDelete(tmp);
                var res = ex.Response as HttpWebResponse;
                if (res == null) throw new AuthException("network", SupabaseAuthClient.ThaiMessage("network", 0, null), true);
                using (res) throw new AuthException("http_" + (int)res.StatusCode,
                    res.StatusCode == HttpStatusCode.NotFound ? "เวอร์ชันนี้ไม่มีบนเซิร์ฟเวอร์แล้ว กดตรวจหาอัปเดตอีกครั้ง" : "ดาวน์โหลดอัปเดตไม่สำเร็จ (HTTP " + (int)res.StatusCode + ")", false, (int)res.StatusCode);
            }
            catch (Exception)
            {
                // The partial file is removed on any failure, including cancellation, and the
                // original exception is rethrown.
                TryDelete(tmp);
                throw;
            }
        }

        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch (Exception) { } }

        // ------------------------------------------------------------------ swap

        /// <summary>
        /// The Windows-correctly method: while an exe is running its file can
        /// be RENAMED (mapped images are read by section handle, not by name).
        /// The current exe becomes foo.exe.old, the verified download takes its
        /// name. The caller then starts the new exe and exits; the new exe
        /// deletes foo.exe.old on its first run. Nothing is ever written INTO
        /// the running file, so there is no overwrite, no partial exe, and no
        /// window where foo.exe does not exist-and-work (rollback on failure).
        /// </summary>
        public static void Swap(string exePath, string newPath)
        {
            string old = exePath + ".old";
            // A leftover .old from the previous update must go first, because File.Move fails when
            // the destination exists.
            TryDelete(old);
            if (File.Exists(old))
                throw new AuthException("locked", "ไฟล์อัปเดตครั้งก่อนยังถูกใช้งานอยู่ ปิดโปรแกรมทุกหน้าต่างแล้วลองใหม่", false, 0);

            // The order matters: the running exe is renamed aside first, then the download takes
            // its name, so a failure leaves either the old or the new file at exePath.
            File.Move(exePath, old);
            try
            {
                File.Move(newPath, exePath);
            }
            catch (Exception)
            {
                // Put the original back so the user is never left without a launcher.
                try { if (!File.Exists(exePath)) File.Move(old, exePath); }
                catch (Exception) { }
                // Rollback runs only when exePath is missing, so a file already at exePath is
                // never moved over.
                throw;
            }
        }

        /// <summary>Best-effort cleanup of the previous version's file on startup.</summary>
        public static void CleanupOld(string exePath)
        {
            // The old exe may still be in use by its just-ended parent.
            for (int i = 0; i < 20; i++)
            {
                // Up to 20 tries 250 ms apart gives the ending parent about 5 s to release the
                // file.
                try
                {
                    string old = exePath + ".old";
                    if (!File.Exists(old)) break;
                    File.Delete(old);
                    break;
                }
                catch (Exception) { Thread.Sleep(250); }
            }
            // This removes a .new left by an interrupted download.
            TryDelete(exePath + ".new");
        }

        /// <summary>Path of the exe that is running now.</summary>
        public static string CurrentExe()
            => System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

        // ---------------------------------------------------------- admin modes

        /// <summary>
        /// Write the release public key (XML) to a file so it can be embedded
        /// into LauncherUpdater.cs. Public half only; private stays on this device.
        /// </summary>
        public static int KeyInitCommand(string outFile)
        {
            var log = new List<string>();
            int rc = 0;
            try
            {
                // This is read before InitSigningKey, because afterwards a key always exists.
                bool existed = HasSigningKey();
                string xml = InitSigningKey();
                // UTF-8 without a BOM, so the XML can be pasted into the source as-is.
                File.WriteAllText(outFile, xml, new UTF8Encoding(false));
                log.Add((existed ? "INFO: ใช้กุญแจเดิมในเครื่องนี้" : "PASS: สร้างกุญแจเซ็นอัปเดตใหม่ (ส่งออกไม่ได้)")
                        + " • กุญแจสาธารณะอยู่ในไฟล์ " + outFile);
            }
            catch (Exception ex) { log.Add("FAIL: " + ex); rc = 1; }
            // The log is written on success and on failure; rc is 1 only on failure.
            File.WriteAllText(outFile + ".log", string.Join(Environment.NewLine, log), Encoding.UTF8);
            return rc;
        }
    }
}
