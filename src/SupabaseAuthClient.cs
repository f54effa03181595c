/*
 * Wraps the Supabase Auth (GoTrue) and PostgREST HTTP endpoints for sign-in, sign-up, profile,
 * diagnostics, releases, live listings, admin and membership. Every public method builds a JSON
 * body or query string and hands it to Call, which sends it with the project's publishable key
 * and, when a session is given, its access token. Call returns the parsed JSON on a 2xx status;
 * otherwise ErrorFrom turns the error body into an AuthException whose text ThaiMessage supplies.
 * The public methods then map the returned dictionaries or arrays onto session, release, streamer,
 * admin and membership objects. The only state they share is the base URL, the key and TimeoutMs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ObvoRia
{
    // เชื่อม Supabase Auth ตรงผ่าน HTTPS
    public class SupabaseAuthClient
    {
        /// <summary>
        /// Prepended verbatim to every request path in Call and copied into each parsed session as
        /// ProjectUrl.
        /// </summary>
        private readonly string baseUrl;
        private readonly string apiKey;
        /// <summary>
        /// Read afresh by every Call and applied to both the connect and the read/write timeout, so
        /// a change affects only later requests.
        /// </summary>
        public int TimeoutMs { get; set; }
        /// <summary>
        /// Fails fast when there is no usable config, so no instance exists without a URL and key.
        /// Net.EnableModernTls is invoked here, before any request is built.
        /// </summary>
        public SupabaseAuthClient(OnlineConfig config)
        {
            if (config == null || !config.Usable)
                throw new InvalidOperationException("ยังไม่ได้ตั้งค่าเซิร์ฟเวอร์บัญชี");
            baseUrl = config.SupabaseUrl;
            apiKey = config.PublishableKey;
            TimeoutMs = 15000;
            Net.EnableModernTls();
        }
        public string BaseUrl { get { return baseUrl; } }

        // ---- auth ----
        public AuthSession SignIn(string email, string password)
        {
            // The password grant answers with a token envelope, and ParseSession rejects it unless
            // it holds an access token, a refresh token and a user id. Profile fields stay empty
            // until LoadProfile is called.
            object o = Call("POST", "/auth/v1/token?grant_type=password",
                Body("email", email, "password", password), null);
            return ParseSession(o);
        }
        // return session when server auto-confirms; null session + NeedsConfirmation when project requires email confirmation
        public SignUpResult SignUp(string email, string password, string displayName)
        {
            Dictionary<string, object> body = new Dictionary<string, object> {
                { "email", email }, { "password", password },
                { "data", new Dictionary<string, object> { { "display_name", displayName ?? "" } } } };
            object o = Call("POST", "/auth/v1/signup", body, null);
            Dictionary<string, object> d = o as Dictionary<string, object>;
            // The presence of an access token is the only test: a 2xx answer without one, or one
            // that is not JSON at all, is reported as NeedsConfirmation rather than as an error.
            if (d != null && d.ContainsKey("access_token"))
                return new SignUpResult { Session = ParseSession(d) };
            return new SignUpResult { NeedsConfirmation = true };
        }
        public AuthSession VerifyOtp(string email, string code, string type)
        {
            // The type string is passed through unchanged, and a successful verify must return a
            // full session or ParseSession throws bad_response.
            object o = Call("POST", "/auth/v1/verify",
                Body("type", type, "email", email, "token", code), null);
            return ParseSession(o);
        }
        public void ResendSignup(string email) { Call("POST", "/auth/v1/resend", Body("type", "signup", "email", email), null); }
        public void Recover(string email) { Call("POST", "/auth/v1/recover", Body("email", email), null); }
        /// <summary>
        /// Needs a session whose AccessToken the server still accepts; an expired token comes back
        /// from ErrorFrom as an http_401 or session-related code.
        /// </summary>
        public void UpdatePassword(AuthSession s, string password) { Call("PUT", "/auth/v1/user", Body("password", password), s.AccessToken); }
        public AuthSession Refresh(string refreshToken)
        {
            // Returns a new AuthSession instead of updating an existing one, so the caller has to
            // swap it in, and its profile fields are empty until LoadProfile runs again.
            object o = Call("POST", "/auth/v1/token?grant_type=refresh_token",
                Body("refresh_token", refreshToken), null);
            return ParseSession(o);
        }
        /// <summary>
        /// No body is sent, so Call sets Content-Length to 0 for this POST.
        /// </summary>
        public void SignOut(AuthSession s) { Call("POST", "/auth/v1/logout?scope=local", null, s.AccessToken); }

        // ---- diagnostics (admin panel "ตรวจระบบ Supabase") ----
        // non-fatal check result lines; throws AuthException on HTTP/network failure
        public List<string> Diagnose()
        {
            List<string> lines = new List<string>();
            // A non-object reply leaves settings null, and then external is null too, so every Str
            // lookup below works on a null dictionary.
            Dictionary<string, object> settings = Call("GET", "/auth/v1/settings", null, null) as Dictionary<string, object>;
            Dictionary<string, object> external = settings != null && settings.ContainsKey("external") ? settings["external"] as Dictionary<string, object> : null;
            lines.Add("PASS: เชื่อมต่อ Supabase Auth ได้ (TLS + publishable key ใช้ได้)");
            // Each flag is compared to the literal string "True", so any other rendering of the
            // value, or a missing key, falls to the second branch.
            lines.Add("INFO: เข้าสู่ระบบด้วยอีเมล = " + (OnlineConfig.Str(external, "email") == "True" ? "เปิด" : "ปิด")
                + ", เปิดรับสมัคร = " + (OnlineConfig.Str(settings, "disable_signup") == "True" ? "ปิด" : "เปิด")
                + ", ยืนยันอีเมล = " + (OnlineConfig.Str(settings, "mailer_autoconfirm") == "True" ? "ปิด (สมัครแล้วเข้าได้ทันที)" : "เปิด"));
            // An empty row list is what row policies that hide every row answer: nothing was read.
            string profilesBlocked = "PASS: มีตาราง profiles และผู้ที่ไม่ได้ล็อกอินอ่านไม่ได้ (RLS/สิทธิ์ทำงาน)";
            string releasesBlocked = "PASS: มีตารางระบบดาวน์โหลด และผู้ที่ไม่ได้ล็อกอินอ่านไม่ได้";
            try
            {
                // Sent with no bearer token, so only the publishable key identifies the caller. A
                // reply that is not an array yields null and therefore a WARN line.
                object[] rows = Call("GET", "/rest/v1/profiles?select=id&limit=1", null, null) as object[];
                lines.Add(rows != null && rows.Length == 0 ? profilesBlocked : "WARN: ผู้ที่ไม่ได้ล็อกอินอ่านตาราง profiles ได้ — ตรวจ RLS/สิทธิ์ใน supabase-setup.sql");
            }
            catch (AuthException ex)
            {
                // A missing profiles table or a network failure aborts the diagnosis. Any other
                // failure of the anonymous read is reported as PASS, on the grounds that access is
                // being blocked.
                if (ex.Code == "profile_missing" || ex.IsNetwork) throw;
                lines.Add(profilesBlocked);
            }
            try
            {
                // Unlike the profiles check, a missing downloads setup adds only an INFO line and
                // does not abort; only network failures propagate.
                object[] rows = Call("GET", "/rest/v1/game_releases?select=id&limit=1", null, null) as object[];
                lines.Add(rows != null && rows.Length == 0 ? releasesBlocked : "WARN: ผู้ที่ไม่ได้ล็อกอินอ่านตาราง game_releases ได้ — ตรวจสิทธิ์ใน supabase-downloads.sql");
            }
            catch (AuthException ex)
            {
                if (ex.Code == "downloads_setup_missing")
                    lines.Add("INFO: ยังไม่ได้รัน Online/supabase-downloads.sql (ระบบดาวน์โหลดยังใช้ไม่ได้)");
                else if (ex.IsNetwork) throw;
                else lines.Add(releasesBlocked);
            }
            // Lines come out in a fixed order: connection, auth settings, profiles check, then
            // releases check.
            return lines;
        }

        // ---- profile ----
        public void LoadProfile(AuthSession s)
        {
            // The user id is URL-escaped into a PostgREST eq filter. An empty row list is reported
            // as profile_missing, the same code ErrorFrom uses for a missing profiles table.
            object o = Call("GET", "/rest/v1/profiles?select=account_no,display_name,role&id=eq."
                + Uri.EscapeDataString(s.UserId), null, s.AccessToken);
            object[] arr = o as object[];
            if (arr == null || arr.Length == 0) throw new AuthException("profile_missing", ThaiMessage("profile_missing", 404, null), false, 404);
            ApplyProfile(s, arr[0] as Dictionary<string, object>);
        }
        public void UpdateDisplayName(AuthSession s, string name)
        {
            // Prefer return=representation makes the PATCH answer with the updated rows; without
            // it the reply body would be empty and the method would always throw profile_missing.
            object o = Call("PATCH", "/rest/v1/profiles?id=eq." + Uri.EscapeDataString(s.UserId),
                Body("display_name", name), s.AccessToken, "return=representation");
            object[] arr = o as object[];
            if (arr == null || arr.Length == 0) throw new AuthException("profile_missing", ThaiMessage("profile_missing", 404, null), false, 404);
            ApplyProfile(s, arr[0] as Dictionary<string, object>);
        }
        private static void ApplyProfile(AuthSession s, Dictionary<string, object> p)
        {
            // Rejects a row that is not a JSON object, so callers see one profile_missing error
            // for every shape of missing profile.
            if (p == null) throw new AuthException("profile_missing", ThaiMessage("profile_missing", 404, null), false, 404);
            s.AccountNo = OnlineConfig.Str(p, "account_no");
            s.DisplayName = OnlineConfig.Str(p, "display_name");
            string role = OnlineConfig.Str(p, "role");
            // Only the exact string "admin" grants admin; "Admin", null or an unknown role all
            // become "user".
            s.Role = role == "admin" ? "admin" : "user";
        }
        private AuthSession ParseSession(object o)
        {
            Dictionary<string, object> d = o as Dictionary<string, object>;
            // Rejects a null or non-object body and any body without access_token before any field
            // is read.
            if (d == null || !d.ContainsKey("access_token")) throw new AuthException("bad_response", "เซิร์ฟเวอร์ตอบกลับข้อมูลเซสชันไม่ครบ", false, 0);
            Dictionary<string, object> user = d.ContainsKey("user") ? d["user"] as Dictionary<string, object> : null;
            AuthSession s = new AuthSession
            {
                AccessToken = OnlineConfig.Str(d, "access_token"),
                RefreshToken = OnlineConfig.Str(d, "refresh_token"),
                ProjectUrl = baseUrl,
                VerifiedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
            long exp;
            // expires_at is preferred when it parses to a positive integer, and expires_in is used
            // as a fallback.
            if (long.TryParse(OnlineConfig.Str(d, "expires_at"), NumberStyles.Integer, CultureInfo.InvariantCulture, out exp) && exp > 0)
                s.ExpiresAt = exp;
            else
            {
                long inSec;
                // Example: no usable expires_at, expires_in "3600" and Net.UnixNow() returning
                // 1000 give ExpiresAt 4600. An unparsable expires_in falls back to 3600 as well.
                s.ExpiresAt = Net.UnixNow() + (long.TryParse(OnlineConfig.Str(d, "expires_in"), NumberStyles.Integer, CultureInfo.InvariantCulture, out inSec) ? inSec : 3600);
            }
            if (user != null) { s.UserId = OnlineConfig.Str(user, "id"); s.Email = OnlineConfig.Str(user, "email"); }
            // A session without a user id or a refresh token could not be reloaded or refreshed,
            // so it is refused here rather than returned.
            if (string.IsNullOrEmpty(s.UserId) || string.IsNullOrEmpty(s.RefreshToken))
                throw new AuthException("bad_response", "เซิร์ฟเวอร์ตอบกลับข้อมูลผู้ใช้ไม่ครบ", false, 0);
            return s;
        }

        private static Dictionary<string, object> Body(params string[] kv)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            // Takes alternating key and value arguments; a trailing key without a value is
            // dropped, and a repeated key keeps its last value. Example: Body("email", "a", "x")
            // gives {email: "a"}.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        // ---- HTTP ----
        private object Call(string method, string path, object body, string bearer, string prefer = null)
        {
            // Builds one request per call from baseUrl plus path; the path must begin with "/" and
            // carries its own query string.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + path);
            req.Method = method;
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.Accept = "application/json";
            req.UserAgent = "JalneTix/1.1";
            // Turning off Expect: 100-continue sends the body at once instead of waiting for the
            // server's interim reply first.
            req.ServicePoint.Expect100Continue = false;
            req.Headers["apikey"] = apiKey;
            if (!string.IsNullOrEmpty(bearer)) req.Headers["Authorization"] = "Bearer " + bearer;
            // The API version header is added only for /auth/ paths; /rest/ calls go without it.
            if (path.StartsWith("/auth/", StringComparison.Ordinal)) req.Headers["X-Supabase-Api-Version"] = "2024-01-01";
            if (prefer != null) req.Headers["Prefer"] = prefer;
            int status; string text;
            try
            {
                // A body is serialized to UTF-8 JSON and its exact byte length is set before the
                // stream is opened, as HttpWebRequest requires.
                if (body != null)
                {
                    byte[] raw = Encoding.UTF8.GetBytes(Storage.Json.Serialize(body));
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = raw.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(raw, 0, raw.Length);
                }
                else if (method != "GET") req.ContentLength = 0;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    status = (int)resp.StatusCode;
                    text = ReadAll(resp);
                }
            }
            catch (WebException wex)
            {
                // HttpWebRequest raises WebException for non-2xx statuses too. When a response is
                // attached, its body is read so ErrorFrom can map the real error; only a missing
                // response is treated as a network failure.
                HttpWebResponse resp = wex.Response as HttpWebResponse;
                if (resp == null) throw new AuthException("network", ThaiMessage("network", 0, wex.Message), true, 0);
                using (resp)
                {
                    status = (int)resp.StatusCode;
                    text = ReadAll(resp);
                }
            }
            catch (IOException ioex)
            {
                // Stream errors while writing or reading are reported as network failures with
                // IsNetwork true, like connection failures.
                throw new AuthException("network", ThaiMessage("network", 0, ioex.Message), true, 0);
            }
            object parsed = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // A body that is not JSON is discarded silently. On a 2xx status this returns
                // null, which callers turn into their own bad_response or empty result.
                try { parsed = Storage.Json.DeserializeObject(text); } catch { parsed = null; }
            }
            if (status >= 200 && status < 300) return parsed;
            throw ErrorFrom(status, parsed, text, path);
        }

        private static string ReadAll(HttpWebResponse r)
        {
            // Decodes the whole body as UTF-8 and disposes both the stream and the reader.
            using (Stream s = r.GetResponseStream()) using (StreamReader sr = new StreamReader(s, Encoding.UTF8)) return sr.ReadToEnd();
        }

        // GoTrue/PostgREST error envelope -> AuthException with Thai message
        private static AuthException ErrorFrom(int status, object parsed, string text, string path)
        {
            // Works out a code and a detail from the error body, then remaps a few PostgREST codes
            // on /rest/ paths into this client's own codes.
            Dictionary<string, object> d = parsed as Dictionary<string, object>;
            string code = "";
            string detail = "";
            if (d != null)
            {
                code = OnlineConfig.Str(d, "error_code");
                string hc = OnlineConfig.Str(d, "code");
                // Takes "code" only if error_code was empty and the value is not purely digits.
                // Example: "PGRST205" is used, but an all-digit "code" falls through to "error".
                if (code == "" && hc != "" && !hc.All(char.IsDigit)) code = hc;
                if (code == "") code = OnlineConfig.Str(d, "error");
                detail = OnlineConfig.Str(d, "msg");
                if (detail == "") detail = OnlineConfig.Str(d, "message");
                if (detail == "") detail = OnlineConfig.Str(d, "error_description");
            }
            if (path.StartsWith("/rest/", StringComparison.Ordinal))
            {
                // A 404 or a missing-relation or missing-function code becomes profile_missing
                // under /rest/v1/profiles and downloads_setup_missing for every other /rest/ path.
                // Example: a 404 on /rest/v1/games maps to downloads_setup_missing.
                if (status == 404 || code == "PGRST205" || code == "PGRST202" || code == "42P01" || code == "42883")
                    code = path.StartsWith("/rest/v1/profiles", StringComparison.Ordinal) ? "profile_missing" : "downloads_setup_missing";
                else if (status == 401 || code == "PGRST301" || code == "PGRST303") code = "session_expired";
                else if (code == "42501") code = "permission_denied";
            }
            // Makes sure a code always exists. Example: an empty 418 body yields "http_418".
            if (code == "") code = "http_" + status;
            return new AuthException(code, ThaiMessage(code, status, detail), false, status);
        }

        /// <summary>
        /// Public so other code can build the same messages. Codes with a known text return it; for
        /// an unknown code, a status of 500 or more gives the server-error text.
        /// </summary>
        public static string ThaiMessage(string code, int status, string fallback)
        {
            switch (code)
            {
                case "network": return "เชื่อมต่อเซิร์ฟเวอร์บัญชีไม่ได้ ตรวจอินเทอร์เน็ตแล้วลองใหม่ หรือกด \"ใช้แบบออฟไลน์\"";
                case "invalid_credentials": case "invalid_grant": return "อีเมลหรือรหัสผ่านไม่ถูกต้อง";
                case "email_not_confirmed": return "อีเมลนี้ยังไม่ได้ยืนยัน ใส่รหัสยืนยันจากอีเมล หรือกดลิงก์ในอีเมลก่อนเข้าสู่ระบบ";
                case "user_already_exists": case "email_exists": return "อีเมลนี้สมัครไว้แล้ว ลองเข้าสู่ระบบ หรือกด \"ลืมรหัสผ่าน\"";
                case "weak_password": return "รหัสผ่านไม่ผ่านเงื่อนไขของเซิร์ฟเวอร์ ลองใช้รหัสที่ยาวขึ้นและผสมตัวอักษรกับตัวเลข";
                case "over_email_send_rate_limit": return "ส่งอีเมลถี่เกินไป กรุณารอสักครู่แล้วลองใหม่";
                case "over_request_rate_limit": return "มีคำขอถี่เกินไป กรุณารอสักครู่แล้วลองใหม่";
                case "otp_expired": return "รหัสยืนยันไม่ถูกต้องหรือหมดอายุ ขอรหัสใหม่แล้วลองอีกครั้ง";
                case "email_address_not_authorized": return "เซิร์ฟเวอร์ส่งอีเมลไปที่อยู่นี้ไม่ได้ (โปรเจกต์ยังใช้อีเมลทดสอบของ Supabase ผู้ดูแลต้องตั้ง Custom SMTP)";
                case "signup_disabled": case "email_provider_disabled": return "เซิร์ฟเวอร์ปิดการสมัครด้วยอีเมลอยู่";
                case "email_address_invalid": case "validation_failed": return "รูปแบบอีเมลหรือข้อมูลไม่ถูกต้อง";
                case "same_password": return "รหัสผ่านใหม่ต้องไม่ซ้ำกับรหัสเดิม";
                case "user_banned": return "บัญชีนี้ถูกระงับการใช้งาน";
                case "refresh_token_not_found": case "refresh_token_already_used": case "session_not_found": case "session_expired": case "bad_jwt": case "user_not_found":
                    return "เซสชันหมดอายุ กรุณาเข้าสู่ระบบอีกครั้ง";
                case "profile_missing": return "ไม่พบโปรไฟล์บัญชีบนเซิร์ฟเวอร์ ผู้ดูแลต้องรัน Online/supabase-setup.sql ในโปรเจกต์ Supabase ก่อน";
                case "permission_denied": return "บัญชีนี้ไม่มีสิทธิ์ทำรายการนี้";
                case "downloads_setup_missing": return "ยังไม่ได้ตั้งค่าระบบดาวน์โหลดบน Supabase ผู้ดูแลต้องรัน Online/supabase-downloads.sql";
                default:
                    if (status >= 500) return "เซิร์ฟเวอร์บัญชีขัดข้อง (HTTP " + status + ") ลองใหม่ภายหลัง";
                    break;
            }
            // Otherwise the server's detail, or "HTTP <status>" when there is none, is shown with
            // the code in parentheses. Example: code "http_418" with no detail gives "... HTTP 418
            // (http_418)".
            return "เซิร์ฟเวอร์ตอบกลับ: " + (string.IsNullOrWhiteSpace(fallback) ? "HTTP " + status : fallback) + (string.IsNullOrEmpty(code) ? "" : " (" + code + ")");
        }

        // ---- releases (JalneTix 1.1) ----
        public List<ReleaseInfo> GetReleases(AuthSession s)
        {
            // A non-array reply from either query is treated as an empty list rather than an
            // error.
            object[] games = (Call("GET", "/rest/v1/games?select=id,title,price_thb&is_published=is.true", null, s.AccessToken) as object[]) ?? new object[0];
            object[] rels = (Call("GET", "/rest/v1/game_releases?select=game_id,version,object_key,size_bytes,sha256,exe_path,notes&is_current=is.true", null, s.AccessToken) as object[]) ?? new object[0];
            Dictionary<string, Dictionary<string, object>> gameById = new Dictionary<string, Dictionary<string, object>>();
            // Indexes the published games by id; if an id repeats, the later row wins.
            foreach (Dictionary<string, object> g in games.OfType<Dictionary<string, object>>())
                gameById[OnlineConfig.Str(g, "id")] = g;
            List<ReleaseInfo> list = new List<ReleaseInfo>();
            foreach (Dictionary<string, object> r in rels.OfType<Dictionary<string, object>>())
            {
                string gid = OnlineConfig.Str(r, "game_id");
                Dictionary<string, object> g;
                // A release whose game is missing or unpublished is still listed: g stays null and
                // its Title falls back to the game id.
                gameById.TryGetValue(gid, out g);
                // A failed parse leaves price and size at 0 instead of skipping the row. The
                // SHA-256 is lower-cased so it compares equal to lower-case hex digests.
                decimal price; decimal.TryParse(OnlineConfig.Str(g, "price_thb"), NumberStyles.Number, CultureInfo.InvariantCulture, out price);
                long size; long.TryParse(OnlineConfig.Str(r, "size_bytes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
                list.Add(new ReleaseInfo
                {
                    GameId = gid,
                    Title = g != null ? OnlineConfig.Str(g, "title") : gid,
                    PriceThb = price,
                    Version = OnlineConfig.Str(r, "version"),
                    ObjectKey = OnlineConfig.Str(r, "object_key"),
                    SizeBytes = size,
                    Sha256 = OnlineConfig.Str(r, "sha256").ToLowerInvariant(),
                    ExePath = OnlineConfig.Str(r, "exe_path"),
                    Notes = OnlineConfig.Str(r, "notes")
                });
            }
            return list;
        }

        public void PublishRelease(AuthSession s, ReleaseInfo r)
        {
            // The whole ReleaseInfo is passed as named RPC arguments; only Notes is defaulted to
            // an empty string when null. The reply is not read.
            var args = new Dictionary<string, object> {
                { "p_game_id", r.GameId }, { "p_title", r.Title }, { "p_price_thb", r.PriceThb },
                { "p_version", r.Version }, { "p_object_key", r.ObjectKey }, { "p_size_bytes", r.SizeBytes },
                { "p_sha256", r.Sha256 }, { "p_exe_path", r.ExePath }, { "p_notes", r.Notes ?? "" } };
            Call("POST", "/rest/v1/rpc/obvoria_publish_release", args, s.AccessToken);
        }

        // ---- เน็ต UC (JalneTix 1.3: รายการไลฟ์ + ติดตาม/เลิกติดตาม) ----
        public List<LiveStreamer> LiveNow(AuthSession s)
        {
            // The RPC is called with an empty JSON object as its body; a non-array reply yields an
            // empty list.
            object[] rows = (Call("POST", "/rest/v1/rpc/obvoria_live_now", new Dictionary<string, object>(), s.AccessToken) as object[]) ?? new object[0];
            List<LiveStreamer> list = new List<LiveStreamer>();
            foreach (Dictionary<string, object> row in rows.OfType<Dictionary<string, object>>())
            {
                // A negative viewer count is raised to 0.
                LiveStreamer x = new LiveStreamer
                {
                    StreamerId = OnlineConfig.Str(row, "streamer_id"),
                    Tiktok = OnlineConfig.Str(row, "tiktok"),
                    Nickname = OnlineConfig.Str(row, "nickname"),
                    AvatarUrl = OnlineConfig.Str(row, "avatar_url"),
                    Viewers = Math.Max(0, Live.Int(row, "viewers")),
                    GameId = OnlineConfig.Str(row, "game_id"),
                    GameTitle = OnlineConfig.Str(row, "game_title"),
                    StartedAt = Membership.Time(OnlineConfig.Str(row, "started_at")),
                    Following = Membership.Bool(row, "following"),
                    IsMe = Membership.Bool(row, "is_me")
                };
                // Rows whose TikTok handle or streamer id fails its Live pattern are dropped
                // entirely rather than shown.
                if (!Live.TiktokRe.IsMatch(x.Tiktok) || !Live.UuidRe.IsMatch(x.StreamerId)) continue;
                // An avatar URL that fails its pattern is blanked while the row is kept.
                if (!Live.AvatarRe.IsMatch(x.AvatarUrl)) x.AvatarUrl = "";
                list.Add(x);
            }
            return list;
        }

        // heartbeat: อัปเดตบนเซิร์ฟเวอร์ว่ากำลังไลฟ์อยู่
        public void LiveHeartbeat(AuthSession s, string gameId, BridgeLive b)
        {
            // A null nickname or avatar is sent as an empty string; the handle and viewer count
            // are sent as given.
            Call("POST", "/rest/v1/rpc/obvoria_live_heartbeat", new Dictionary<string, object> {
                { "p_game_id", gameId }, { "p_tiktok", b.Tiktok },
                { "p_nickname", b.Nickname ?? "" }, { "p_avatar", b.Avatar ?? "" }, { "p_viewers", b.Viewers } },
                s.AccessToken);
        }

        public void LiveEnd(AuthSession s)
        {
            // Sends an empty argument object; the server works out which live entry to end from
            // the caller's token.
            Call("POST", "/rest/v1/rpc/obvoria_live_end", new Dictionary<string, object>(), s.AccessToken);
        }

        public void LiveFollow(AuthSession s, string streamerId, bool follow)
        {
            // One RPC covers both directions; the follow flag chooses between following and
            // unfollowing.
            Call("POST", "/rest/v1/rpc/obvoria_live_follow", new Dictionary<string, object> {
                { "p_streamer", streamerId }, { "p_follow", follow } }, s.AccessToken);
        }

        public void AdminLiveHide(AuthSession s, string streamerId, bool hidden, string note)
        {
            // The same call hides or unhides a streamer; a null note is sent as an empty string.
            Call("POST", "/rest/v1/rpc/obvoria_admin_live_hide", new Dictionary<string, object> {
                { "p_streamer", streamerId }, { "p_hidden", hidden }, { "p_note", note ?? "" } }, s.AccessToken);
        }

        // ---- ผู้ดูแล (JalneTix 1.4) ----
        public AdminOverview AdminOverview(AuthSession s)
        {
            Dictionary<string, object> d = Call("POST", "/rest/v1/rpc/obvoria_admin_overview",
                new Dictionary<string, object>(), s.AccessToken) as Dictionary<string, object>;
            // Any reply that is not an object is refused with bad_response before any counter is
            // read.
            if (d == null) throw new AuthException("bad_response", "เซิร์ฟเวอร์ตอบกลับข้อมูลภาพรวมไม่ครบ", false, 0);
            return new AdminOverview
            {
                UsersTotal = Live.Int(d, "users_total"),
                UsersMonth = Live.Int(d, "users_month"),
                Admins = Live.Int(d, "admins"),
                MembersActive = Live.Int(d, "members_active"),
                PaidMonth = Live.Int(d, "paid_month"),
                PendingNow = Live.Int(d, "pending_now"),
                LiveNow = Live.Int(d, "live_now"),
                RevenueTotal = Live.Long(d, "revenue_total"),
                RevenueMonth = Live.Long(d, "revenue_month")
            };
        }

        public List<AdminPayment> AdminPayments(AuthSession s, int limit)
        {
            object[] rows = (Call("POST", "/rest/v1/rpc/obvoria_admin_payments",
                new Dictionary<string, object> { { "p_limit", limit } }, s.AccessToken) as object[]) ?? new object[0];
            // Rows that are not JSON objects are skipped, and limit is passed to the server
            // unchanged.
            return rows.OfType<Dictionary<string, object>>().Select(o => new AdminPayment
            {
                CreatedAt = Membership.Time(OnlineConfig.Str(o, "created_at")),
                PaidAt = Membership.Time(OnlineConfig.Str(o, "paid_at")),
                Email = OnlineConfig.Str(o, "email"),
                DisplayName = OnlineConfig.Str(o, "display_name"),
                Provider = OnlineConfig.Str(o, "provider"),
                Status = OnlineConfig.Str(o, "status"),
                Note = OnlineConfig.Str(o, "note"),
                AmountSatang = Live.Int(o, "amount_satang"),
                Days = Live.Int(o, "days")
            }).ToList();
        }

        public List<AdminUser> AdminUsers(AuthSession s, string query, int limit)
        {
            // A null query becomes an empty string so the RPC always receives p_query.
            object[] rows = (Call("POST", "/rest/v1/rpc/obvoria_admin_users",
                new Dictionary<string, object> { { "p_query", query ?? "" }, { "p_limit", limit } }, s.AccessToken) as object[]) ?? new object[0];
            return rows.OfType<Dictionary<string, object>>().Select(o => new AdminUser
            {
                UserId = OnlineConfig.Str(o, "user_id"),
                Email = OnlineConfig.Str(o, "email"),
                DisplayName = OnlineConfig.Str(o, "display_name"),
                AccountNo = OnlineConfig.Str(o, "account_no"),
                Role = OnlineConfig.Str(o, "role"),
                MemberUntil = Membership.Time(OnlineConfig.Str(o, "member_until")),
                CreatedAt = Membership.Time(OnlineConfig.Str(o, "created_at")),
                LastSignIn = Membership.Time(OnlineConfig.Str(o, "last_sign_in_at")),
                LiveHidden = Membership.Bool(o, "live_hidden")
            }).ToList();
        }

        public void AdminSetRole(AuthSession s, string email, string role)
        {
            // The role string goes to the server unchanged; any check of its value happens there.
            Call("POST", "/rest/v1/rpc/obvoria_admin_set_role",
                new Dictionary<string, object> { { "p_email", email }, { "p_role", role } }, s.AccessToken);
        }

        // ---- สมาชิก (JalneTix 1.5) ----
        // สถานะสมาชิกฝั่งเซิร์ฟเวอร์ของบัญชีตัวเอง (เวลาใหม่สุดของเซิร์ฟเวอร์)
        public MembershipInfo GetMembership(AuthSession s)
        {
            Dictionary<string, object> d = Call("POST", "/rest/v1/rpc/obvoria_my_membership",
                new Dictionary<string, object>(), s.AccessToken) as Dictionary<string, object>;
            // A reply that is not an object is refused, so callers never get a MembershipInfo
            // built from nothing.
            if (d == null) throw new AuthException("bad_response", "เซิร์ฟเวอร์ตอบกลับสถานะสมาชิกไม่ครบ", false, 0);
            MembershipInfo mi = new MembershipInfo
            {
                IsMember = Membership.Bool(d, "is_member"),
                IsAdmin = Membership.Bool(d, "is_admin"),
                Until = Membership.Time(OnlineConfig.Str(d, "until"))
            };
            int iv;
            // Each price or day field is copied only when it parses to a positive integer; zero,
            // negative or missing values leave MembershipInfo's own defaults in place.
            if (int.TryParse(OnlineConfig.Str(d, "price_satang"), NumberStyles.Integer, CultureInfo.InvariantCulture, out iv) && iv > 0) mi.PriceSatang = iv;
            if (int.TryParse(OnlineConfig.Str(d, "days"), NumberStyles.Integer, CultureInfo.InvariantCulture, out iv) && iv > 0) mi.Days = iv;
            if (int.TryParse(OnlineConfig.Str(d, "yearly_price_satang"), NumberStyles.Integer, CultureInfo.InvariantCulture, out iv) && iv > 0) mi.YearlyPriceSatang = iv;
            if (int.TryParse(OnlineConfig.Str(d, "yearly_days"), NumberStyles.Integer, CultureInfo.InvariantCulture, out iv) && iv > 0) mi.YearlyDays = iv;
            return mi;
        }

        // สมาชิกให้บัญชี (หมดอายุใหม่, null = ยกเลิก) - เฉพาะผู้ดูแล
        public DateTime? GrantMembership(AuthSession s, string email, int days, string note)
        {
            object o = Call("POST", "/rest/v1/rpc/obvoria_grant_membership",
                new Dictionary<string, object> { { "p_email", email }, { "p_days", days }, { "p_note", note ?? "" } }, s.AccessToken);
            // The scalar reply is turned into an invariant-culture string before Membership.Time
            // parses it.
            return Membership.Time(Convert.ToString(o, CultureInfo.InvariantCulture));
        }

        public void RevokeMembership(AuthSession s, string email, string note)
        {
            // A null note is sent as an empty string; the reply is not read.
            Call("POST", "/rest/v1/rpc/obvoria_revoke_membership",
                new Dictionary<string, object> { { "p_email", email }, { "p_note", note ?? "" } }, s.AccessToken);
        }
    }
}
