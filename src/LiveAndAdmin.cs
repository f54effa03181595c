/*
 * Data types and helpers for live-stream listings, local bridge status and the admin screens. Live
 * turns one JSON line from the local bridge into BridgeLive changes through Apply. It also
 * shortens viewer counts, reads numbers from parsed dictionaries and maps server errors to Thai
 * messages. StoreOnline wraps LoginService's client: each public method validates input first,
 * then Run refreshes the session with EnsureFresh and passes any AuthException through
 * Live.Friendly. The remaining classes carry results to callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ObvoRia
{
    public class LiveStreamer
    {
        public string StreamerId { get; set; }
        public string Tiktok { get; set; }
        public string Nickname { get; set; }
        public string AvatarUrl { get; set; }
        public int Viewers { get; set; }
        public string GameId { get; set; }
        public string GameTitle { get; set; }
        public DateTime? StartedAt { get; set; }
        public bool Following { get; set; }
        public bool IsMe { get; set; }

        /// <summary>
        /// A blank nickname falls back to "@" plus the handle.
        /// </summary>
        public string Name { get { return string.IsNullOrWhiteSpace(Nickname) ? "@" + Tiktok : Nickname; } }
        public string ViewersDisplay { get { return Live.Count(Viewers); } }
        /// <summary>URL หน้าไลฟ์ใน TikTok — ใช้เปิดในเบราว์เซอร์</summary>
        public string LiveUrl { get { return Live.TiktokRe.IsMatch(Tiktok ?? "") ? "https://www.tiktok.com/@" + Tiktok + "/live" : null; } }
    }

    public class AdminOverview
    {
        public int UsersTotal, UsersMonth, Admins, MembersActive, PaidMonth, PendingNow, LiveNow;
        public long RevenueTotal, RevenueMonth;
    }

    public class AdminPayment
    {
        public DateTime? CreatedAt, PaidAt;
        public string Email, DisplayName, Provider, Status, Note;
        public int AmountSatang, Days;
    }

    public class AdminUser
    {
        public string UserId, Email, DisplayName, AccountNo, Role;
        public DateTime? MemberUntil, CreatedAt, LastSignIn;
        public bool LiveHidden;
        /// <summary>
        /// Exact, case-sensitive comparison with "admin".
        /// </summary>
        public bool IsAdmin { get { return Role == "admin"; } }
    }

    /// <summary>สถานะไลฟ์ของช่อง TikTok ที่กำลังเล่นอยู่ (อ่านจากบริดจ์ไลฟ์)</summary>
    public class BridgeLive
    {
        /// <summary>
        /// Apply fills Tiktok only while Connected; when disconnected, all strings are empty and
        /// Viewers is 0.
        /// </summary>
        public bool Connected;
        public int Viewers;
        public string Tiktok = "", Nickname = "", Avatar = "";
    }

    public static class Live
    {
        public const int BridgePort = 18776;

        /// <summary>
        /// Handle without "@", 1 to 64 characters; Apply strips "@" before matching.
        /// </summary>
        public static readonly Regex TiktokRe = new Regex("^[A-Za-z0-9_.]{1,64}$");
        public static readonly Regex UuidRe = new Regex("^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$");
        /// <summary>
        /// Requires https, a subdomain of one of the listed CDN hosts, and a path of up to 560
        /// characters with no whitespace, quotes, angle brackets or backslash.
        /// </summary>
        public static readonly Regex AvatarRe = new Regex(
            @"^https://[A-Za-z0-9.-]+\.(tiktokcdn\.com|tiktokcdn-us\.com|tiktokcdn-eu\.com|ibyteimg\.com)/[^\s""'<>\\]{1,560}$");

        /// <summary>ตัวย่อตัวเลข: 1234 → 1.2K, 1234567 → 1.2M</summary>
        public static string Count(long n)
        {
            // 1234567 gives "1.2M"; from 10,000,000 the decimal is dropped, so 12345678 gives
            // "12M".
            if (n >= 1000000) { var m = n / 1000000.0; return m.ToString(n >= 10000000 ? "0" : "0.#", CultureInfo.InvariantCulture) + "M"; }
            // 1234 gives "1.2K" and 15000 gives "15K".
            if (n >= 1000) { var k = n / 1000.0; return k.ToString(n >= 10000 ? "0" : "0.#", CultureInfo.InvariantCulture) + "K"; }
            // Negative values print as "0".
            return Math.Max(0L, n).ToString(CultureInfo.InvariantCulture);
        }

        internal static int Int(Dictionary<string, object> d, string k)
        {
            long n;
            // A failed parse sets n to 0, so a missing or non-numeric key reads as 0.
            long.TryParse(OnlineConfig.Str(d, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
            // Clamps to the int range: "5000000000" becomes 2147483647.
            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, n));
        }

        internal static long Long(Dictionary<string, object> d, string k)
        {
            long n;
            // Same parsing as Int without clamping; bad input gives 0.
            long.TryParse(OnlineConfig.Str(d, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
            return n;
        }

        /// <summary>แปลง error ของฐาน (PostgREST/phrase ของฟังก์ชัน) เป็นข้อความไทย</summary>
        internal static AuthException Friendly(AuthException e)
        {
            // Checks run in order and the first match wins; unmatched errors are returned
            // unchanged, and Status is kept in every case.
            if (e.Code == "PGRST202" || e.Message.Contains("Could not find the function"))
                return new AuthException("live_setup_missing", "ยังไม่ได้ตั้งค่าระบบไลฟ์/หลังบ้านบน Supabase ผู้ดูแลต้องรัน Online/supabase-admin-live.sql", false, e.Status);
            if (e.Message.Contains("not_admin") || e.Code == "permission_denied")
                return new AuthException("not_admin", "เฉพาะบัญชีแอดมิน", false, e.Status);
            if (e.Message.Contains("not_allowed"))
                return new AuthException("not_allowed", "บัญชีนี้ไม่มีสิทธิ์เล่นเกมนี้ จึงแสดงไลฟ์ในร้านไม่ได้", false, e.Status);
            if (e.Message.Contains("cannot_change_self"))
                return new AuthException("cannot_change_self", "เปลี่ยนสิทธิ์ของบัญชีตัวเองไม่ได้", false, e.Status);
            if (e.Message.Contains("no_such_user"))
                return new AuthException("no_such_user", "ไม่พบบัญชีที่ใช้อีเมลนี้", false, e.Status);
            return e;
        }

        /// <summary>อัปเดต BridgeLive จาก event JSON บรรทัดหนึ่งของบริดจ์ — คืน true ถ้าสถานะเปลี่ยน</summary>
        public static bool Apply(BridgeLive st, string line)
        {
            Dictionary<string, object> d = null;
            // An unparseable line or a non-object value leaves st untouched and returns false.
            try { d = Storage.Json.DeserializeObject(line) as Dictionary<string, object>; }
            catch (Exception) { /* บรรทัดที่ parse ไม่ได้ ข้าม */ }
            if (d == null) return false;

            var ev = OnlineConfig.Str(d, "event");
            if (ev == "status")
            {
                var connected = OnlineConfig.Str(d, "state") == "connected";
                // Spaces and a leading "@" are removed so "@abc" compares equal to the stored
                // "abc".
                var tt = OnlineConfig.Str(d, "streamer").Trim().TrimStart('@');
                if (connected && !TiktokRe.IsMatch(tt)) connected = false; // ต้องรู้ช่อง TikTok จริง ๆ
                // Changed when the connection flips, or when a connected status names a different
                // handle. Example: connected to "a", then status connected "b", gives true.
                var changed = connected != st.Connected || (connected && tt != st.Tiktok);
                st.Connected = connected;
                if (connected)
                {
                    // Switching channel drops the nickname, avatar and viewers of the previous
                    // one.
                    if (tt != st.Tiktok) { st.Nickname = ""; st.Avatar = ""; st.Viewers = 0; }
                    st.Tiktok = tt;
                }
                else { st.Tiktok = ""; st.Nickname = ""; st.Avatar = ""; st.Viewers = 0; }
                return changed;
            }
            if (ev == "live")
            {
                var tt = OnlineConfig.Str(d, "streamer").Trim().TrimStart('@');
                // Live events for another channel, or any live event while disconnected, are
                // ignored.
                if (!st.Connected || tt != st.Tiktok) return false;
                var nick = OnlineConfig.Str(d, "nickname");
                // The nickname is cut to 40 characters.
                st.Nickname = nick.Length > 40 ? nick.Substring(0, 40) : nick;
                var av = OnlineConfig.Str(d, "avatar");
                if (AvatarRe.IsMatch(av)) st.Avatar = av; // URL ไม่รู้จัก → คงของเดิม
                // Negative counts are stored as 0. Every accepted live event returns true, even
                // when nothing changed.
                st.Viewers = Math.Max(0, Int(d, "viewers"));
                return true;
            }
            return false;
        }
    }

    /// <summary>API ไลฟ์และหลังบ้าน — ทุกเมธอดผ่าน Run ซึ่งเรียก EnsureFresh และแปลง error</summary>
    public class StoreOnline
    {
        private readonly LoginService login;

        public StoreOnline(LoginService login) { this.login = login; }

        /// <summary>
        /// EnsureFresh runs outside the try, so its errors are not mapped. Only AuthException from
        /// f goes through Friendly; other exceptions pass unchanged.
        /// </summary>
        private T Run<T>(AuthSession s, Func<T> f)
        {
            login.EnsureFresh(s);
            try { return f(); }
            catch (AuthException e) { throw Live.Friendly(e); }
        }

        private void Run(AuthSession s, Action f)
        {
            // Reuses the generic overload by returning null.
            Run<object>(s, () => { f(); return null; });
        }

        /// <summary>รายชื่อไลฟ์ที่สิทธิ์บัญชีนี้ดูได้</summary>
        public List<LiveStreamer> LiveNow(AuthSession s)
        {
            return Run(s, () => login.Client.LiveNow(s));
        }

        /// <summary>แจ้งทุกคน (heartbeat) ว่ากำลังไลฟ์ + กำลังเล่นเกมนี้</summary>
        public void Heartbeat(AuthSession s, string gameId, BridgeLive b)
        {
            // Bad input throws with status 0 before any session refresh or network call; the
            // bridge must be connected with a valid handle.
            if (!DownloadService.IdRe.IsMatch(gameId ?? "") || b == null || !b.Connected || !Live.TiktokRe.IsMatch(b.Tiktok ?? ""))
                throw new AuthException("bad_input", "ข้อมูลไลฟ์ไม่ครบ", false, 0);
            Run(s, () => login.Client.LiveHeartbeat(s, gameId, b));
        }

        /// <summary>บอกว่าหยุดไลฟ์แล้ว</summary>
        public void LiveEnd(AuthSession s)
        {
            Run(s, () => login.Client.LiveEnd(s));
        }

        public void Follow(AuthSession s, string streamerId, bool follow)
        {
            // streamerId must be in UUID form before it is sent.
            if (!Live.UuidRe.IsMatch(streamerId ?? "")) throw new AuthException("bad_input", "รายการไม่ถูกต้อง", false, 0);
            Run(s, () => login.Client.LiveFollow(s, streamerId, follow));
        }

        public void HideStreamer(AuthSession s, string streamerId, bool hidden, string note)
        {
            if (!Live.UuidRe.IsMatch(streamerId ?? "")) throw new AuthException("bad_input", "รายการไม่ถูกต้อง", false, 0);
            Run(s, () => login.Client.AdminLiveHide(s, streamerId, hidden, note));
        }

        /// <summary>รูปอวาตาร์ของคนไลฟ์ — โหลดเฉพาะ URL ที่ Live.AvatarRe รับเท่านั้น</summary>
        public System.Threading.Tasks.Task<byte[]> AvatarBytes(string url)
        {
            // Only URLs on the AvatarRe hosts are fetched. The download runs on the thread pool
            // and the WebClient is disposed afterwards.
            if (!Live.AvatarRe.IsMatch(url ?? "")) throw new AuthException("bad_input", "รายการไม่ถูกต้อง", false, 0);
            return System.Threading.Tasks.Task.Run(() => { using (var web = new System.Net.WebClient()) return web.DownloadData(url); });
        }

        /// <summary>ภาพรวมหลังบ้าน</summary>
        public AdminOverview Overview(AuthSession s)
        {
            return Run(s, () => login.Client.AdminOverview(s));
        }

        public List<AdminPayment> Payments(AuthSession s, int limit)
        {
            // Clamped to 1..200: 0 becomes 1 and 500 becomes 200.
            return Run(s, () => login.Client.AdminPayments(s, Math.Max(1, Math.Min(200, limit))));
        }

        /// <summary>ค้นผู้ใช้ — <paramref name="query"/> เว้นว่าง = รายชื่อล่าสุด</summary>
        public List<AdminUser> Users(AuthSession s, string query, int limit)
        {
            query = (query ?? "").Trim();
            // Null becomes "", and the trimmed query is cut to 100 characters.
            if (query.Length > 100) query = query.Substring(0, 100);
            return Run(s, () => login.Client.AdminUsers(s, query, Math.Max(1, Math.Min(200, limit))));
        }

        public void SetRole(AuthSession s, string email, string role)
        {
            // validate ที่นี่ด้วย — ห้ามเชื่อว่าเรียกผ่าน UI เสมอไป
            email = (email ?? "").Trim();
            if (!Membership.EmailRe.IsMatch(email)) throw new AuthException("bad_input", "กรุณาใส่อีเมลของบัญชีให้ถูกต้อง", false, 0);
            // Only the exact strings "admin" and "user" are accepted.
            if (role != "admin" && role != "user") throw new AuthException("bad_input", "สิทธิ์ไม่ถูกต้อง", false, 0);
            Run(s, () => login.Client.AdminSetRole(s, email, role));
        }
    }
}
