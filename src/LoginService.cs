using System;
using System.Collections.Generic;
using System.IO;

namespace ObvoRia
{
    /// <summary>Remembered sign-in. DPAPI-backed, current-Windows-user only.</summary>
    public class SessionStore
    {
        /// <summary>
        /// Unprotect needs these same bytes. Changing them makes every existing session.dat
        /// unreadable, and Load then deletes it as corrupt.
        /// </summary>
        private static readonly byte[] Entropy =
            System.Text.Encoding.UTF8.GetBytes("ObvoRia.Session.v1");

        public string FilePath { get; private set; }

        public SessionStore(string file) { FilePath = file; }

        public static string DefaultPath(string baseDir)
        {
            return Path.Combine(baseDir, "Data", "session.dat");
        }

        public void Save(AuthSession s)
        {
            string json = Storage.Json.Serialize(s);
            byte[] raw = System.Text.Encoding.UTF8.GetBytes(json);
            byte[] enc = System.Security.Cryptography.ProtectedData.Protect(
                raw, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // The new file is written whole beside the old one first, so a failure during the
            // write leaves the previous session file intact.
            string tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, enc);
            // File.Move throws if the target exists, so the old file is removed just before the
            // move.
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }

        /// <summary>Returns the cached session only if it is for this project.
        /// Clears the cache on any corruption rather than throwing.</summary>
        public AuthSession Load(string projectUrl)
        {
            if (!File.Exists(FilePath)) return null;
            try
            {
                byte[] enc = File.ReadAllBytes(FilePath);
                byte[] raw = System.Security.Cryptography.ProtectedData.Unprotect(
                    enc, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                AuthSession s = Storage.Json.Deserialize<AuthSession>(
                    System.Text.Encoding.UTF8.GetString(raw));
                // A session without a user id or refresh token can never be resumed, so the file
                // is removed.
                if (s == null || string.IsNullOrEmpty(s.UserId)
                    || string.IsNullOrEmpty(s.RefreshToken))
                {
                    Clear();
                    return null;
                }
                // A session for another project is ignored but kept on disk. URLs are compared
                // ignoring case.
                if (!string.Equals(s.ProjectUrl, projectUrl,
                        StringComparison.OrdinalIgnoreCase)) return null;
                return s;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Data protected by another Windows user or with other entropy cannot be read
                // back, so it is removed.
                Clear();
                return null;
            }
            catch (ArgumentException)
            {
                // A truncated or empty file is a corrupt cache, not a crash.
                Clear();
                return null;
            }
            catch (InvalidOperationException)
            {
                // A garbled cache must end up cleared.
                Clear();
                return null;
            }
            catch (IOException)
            {
                // The file state is unknown (still locked/unreadable), so it is
                // left in place - clearing it could wrongly delete a session that
                // would read fine once the lock clears. The caller
                // treats the result exactly like no cached session.
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                // Same concern as the IOException branch above: readability is
                // unknown, so the file is not touched.
                return null;
            }
        }

        public void Clear()
        {
            // Failures are swallowed. A file that cannot be deleted stays, and Load will meet it
            // again.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Ties a verified session to the catalog rights the app may grant.</summary>
    public class UserContext
    {
        public AccessMode Mode { get; private set; }
        public AuthSession Session { get; private set; }

        public bool HasAccount { get { return Session != null; } }

        /// <summary>May this user add/edit/delete catalog entries?</summary>
        public bool CanManageCatalog
        {
            // Local-only mode grants editing with no account. Otherwise the session's role
            // decides.
            get { return Mode == AccessMode.LocalOnly || (Session != null && Session.IsAdminRole()); }
        }

        /// <summary>Keys per-user persisted state (installed markers, settings)
        /// so that switching accounts on a shared PC cannot leak one user's
        /// local install state onto another cached account.</summary>
        public string StateKey
        {
            // All sessionless contexts share the empty key.
            get { return Session == null ? "" : Session.UserId; }
        }

        public static UserContext LocalOnly()
        {
            return new UserContext { Mode = AccessMode.LocalOnly };
        }

        public static UserContext Online(AuthSession s)
        {
            if (s == null) throw new ArgumentNullException("s");
            return new UserContext { Mode = AccessMode.Online, Session = s };
        }

        /// <summary>
        /// The cached session may be null, in which case HasAccount is false.
        /// </summary>
        public static UserContext Offline(AuthSession cached)
        {
            // Unverified: browse the last catalog snapshot read-only.
            return new UserContext { Mode = AccessMode.Offline, Session = cached };
        }
    }

    /// <summary>
    /// Drives login, self-registration and persisted sessions. Holds no UI.
    /// </summary>
    public class LoginService
    {
        public OnlineConfig Config { get; private set; }
        public SessionStore Store { get; private set; }
        private readonly SupabaseAuthClient client;

        public LoginService(OnlineConfig config, SessionStore store)
        {
            Config = config;
            Store = store;
            // Without a usable config the client stays null, and every call routed through Client
            // throws "not_configured".
            if (config != null && config.Usable)
                client = new SupabaseAuthClient(config);
        }

        public bool Online { get { return client != null; } }

        public SupabaseAuthClient Client
        {
            get
            {
                if (client == null)
                    throw new AuthException("not_configured",
                        Config != null && Config.Problem != null ? Config.Problem
                        : "ยังไม่ได้ตั้งค่าเซิร์ฟเวอร์บัญชี (Config/online.json)", false, 0);
                return client;
            }
        }

        /// <summary>Client-side input checks - advisory only; GoTrue is the authority.</summary>
        public static string CheckEmail(string email)
        {
            email = (email ?? "").Trim();
            int at = email.IndexOf('@');
            if (email.Length < 6 || at < 1 || email.IndexOf('.', at) < at + 2
                || email.EndsWith(".") || System.Linq.Enumerable.Any(
                    email, char.IsWhiteSpace))
                return "กรุณาใส่อีเมลให้ถูกต้อง";
            return null;
        }

        public static string CheckNewPassword(string pw, string confirm)
        {
            // Length is checked before the match, so a short password reports length even when the
            // two fields differ.
            if (pw == null || pw.Length < 8) return "รหัสผ่านต้องยาวอย่างน้อย 8 ตัวอักษร";
            if (pw != confirm) return "รหัสผ่านทั้งสองช่องไม่ตรงกัน";
            return null;
        }

        public static string CheckDisplayName(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length < 1 || name.Length > 40) return "ชื่อที่แสดงต้องยาว 1–40 ตัวอักษร";
            return null;
        }

        private static string Clean(string email)
        {
            // Every server call gets the trimmed, lower-cased email, so case variants reach one
            // account.
            return (email ?? "").Trim().ToLowerInvariant();
        }

        private AuthSession Finish(AuthSession s, bool remember)
        {
            // The profile is loaded before saving so the cache holds it. If loading throws,
            // nothing is saved or cleared.
            Client.LoadProfile(s);
            // Declining "remember" also removes any earlier remembered session.
            if (remember) Store.Save(s); else Store.Clear();
            return s;
        }

        public AuthSession SignIn(string email, string password, bool remember)
        {
            return Finish(Client.SignIn(Clean(email), password), remember);
        }

        public SignUpResult SignUp(string email, string password, string displayName, bool remember)
        {
            SignUpResult r = Client.SignUp(Clean(email), password, (displayName ?? "").Trim());
            // The session may be null until the emailed code is confirmed through ConfirmSignUp.
            if (r.Session != null) Finish(r.Session, remember);
            return r;
        }

        public AuthSession ConfirmSignUp(string email, string code, bool remember)
        {
            return Finish(Client.VerifyOtp(Clean(email), (code ?? "").Trim(), "email"), remember);
        }

        public void ResendSignUp(string email)
        {
            Client.ResendSignup(Clean(email));
        }

        public void SendPasswordReset(string email)
        {
            Client.Recover(Clean(email));
        }

        /// <summary>Full connectivity self-test.</summary>
        public List<string> Diagnose()
        {
            return Client.Diagnose();
        }

        public AuthSession ResetPassword(string email, string code, string newPassword, bool remember)
        {
            AuthSession s = Client.VerifyOtp(Clean(email), (code ?? "").Trim(), "recovery");
            // The recovery session is persisted only after the new password is accepted.
            Client.UpdatePassword(s, newPassword);
            return Finish(s, remember);
        }

        /// <summary>Restore a cached session. save=false keeps this startup
        /// explicitly non-persistent even if an existing session.dat happens to
        /// be present on disk.</summary>
        public AuthSession Resume(AuthSession cached, bool save = true)
        {
            // cached must not be null.
            AuthSession s = Client.Refresh(cached.RefreshToken);
            Client.LoadProfile(s);
            if (save) Store.Save(s);
            return s;
        }

        /// <summary>A previously remembered session for this project, or null.</summary>
        public AuthSession Remembered()
        {
            // Without a usable config no remembered session is returned, even if the file exists.
            if (Config == null || !Config.Usable) return null;
            return Store.Load(Config.SupabaseUrl);
        }

        /// <summary>One refresh at a time: the GoTrue token
        /// endpoint is single-use per refresh token, so concurrent refreshes
        /// would race and the loser is permanently signed out.</summary>
        private readonly object refreshGate = new object();

        /// <summary>
        /// Rotate the access token if it is about to expire, and save the
        /// rotated tokens back to the persistent cache when one exists.
        /// </summary>
        public void EnsureFresh(AuthSession s)
        {
            lock (refreshGate)
            {
                // Refreshes only within 60 seconds of expiry. With ExpiresAt 1000, a now of 939
                // skips and a now of 940 refreshes.
                if (s.ExpiresAt - 60 > Net.UnixNow()) return;
                AuthSession fresh = Client.Refresh(s.RefreshToken);
                // Tokens are copied into the caller's object so every holder of it sees the
                // rotated pair.
                s.AccessToken = fresh.AccessToken;
                s.RefreshToken = fresh.RefreshToken;
                s.ExpiresAt = fresh.ExpiresAt;
                // Saves only when a cache file already exists, so a sign-in that was not
                // remembered is never persisted.
                if (File.Exists(Store.FilePath)) Store.Save(s);
            }
        }

        public void UpdateDisplayName(AuthSession s, string name)
        {
            EnsureFresh(s);
            // name must not be null.
            Client.UpdateDisplayName(s, name.Trim());
            if (File.Exists(Store.FilePath)) Store.Save(s);
        }

        public void SignOut(AuthSession s)
        {
            // The local cache is cleared first, so sign-out holds locally even if revocation
            // fails.
            Store.Clear();
            Revoke(s);
        }

        public void Revoke(AuthSession s)
        {
            if (client == null || s == null) return;
            // Only AuthException is swallowed.
            try { client.SignOut(s); }
            catch (AuthException) { /* locally we are already signed out */ }
        }
    }
}
