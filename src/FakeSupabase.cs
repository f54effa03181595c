/*
 * Runs a one-thread HTTP/1.1 server on a loopback port. It answers the auth, profile, REST, RPC
 * and download-worker routes the client calls, and keeps users, tokens, games, releases, uploads,
 * payments and live rows in memory. The constructor binds a free port and starts a background
 * accept loop. Handle parses each request, records it in Requests, then under the gate lock sends
 * /v1/ paths to RouteWorker and everything else to Route. Route passes game, release and rpc paths
 * to RouteDownloads, which passes live and admin RPCs to RouteLive, while RouteWorker passes pay,
 * ticket and init paths to RouteMembership. Public flags shape the answers before requests arrive,
 * and public counters and helpers read state back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ObvoRia
{
    public class FakeSupabase : IDisposable
    {
        // 1x1 PNG.
        public const string TinyPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        /// <summary>
        /// Bound to loopback with port 0 so the system picks a free port, which the constructor
        /// reads back to build Url.
        /// </summary>
        private readonly TcpListener listener;
        private readonly Thread thread;

        /// <summary>
        /// One parsed request as kept in Requests. Only the headers with a field here are stored;
        /// all other headers are dropped. Fields default to empty strings, so route code can call
        /// StartsWith on Range or Authorization without null checks.
        /// </summary>
        public class Req
        {
            /// <summary>
            /// Body is the UTF-8 text of the received bytes, used for JSON routes; Path keeps the
            /// query string.
            /// </summary>
            public string Method = "", Path = "", ApiKey = "", Authorization = "", ApiVersion = "", Body = "", Range = "";
            /// <summary>
            /// Exact body bytes, used for binary upload parts where a text round trip could alter
            /// the data.
            /// </summary>
            public byte[] Raw = new byte[0];
        }

        /// <summary>
        /// Appended under gate on the server thread before routing. A request is stored even when
        /// it is later answered with 401 or 404, but not when the connection ends before its
        /// headers are complete.
        /// </summary>
        public readonly List<Req> Requests = new List<Req>();
        /// <summary>
        /// Bearer tokens passed to logout, in call order; each one is also removed from access at
        /// the same moment.
        /// </summary>
        public readonly List<string> LoggedOut = new List<string>();
        /// <summary>
        /// Volatile so a Dispose on another thread is seen by Loop. Loop only reads it after an
        /// accept returns, so it is stopping the listener that actually ends a blocked accept.
        /// </summary>
        private volatile bool running = true;
        /// <summary>
        /// One counter shared by Issue, upload ids and payment ids, so numbers never repeat across
        /// kinds. For example, after a signup issues at-1 and rt-1, the next upload create gets
        /// up-2.
        /// </summary>
        private int counter;

        // ── config ──
        public bool ConfirmRequired { get; set; }
        /// <summary>
        /// When true, every profiles route answers 404 PGRST205 before the token is even checked.
        /// </summary>
        public bool ProfilesMissing { get; set; }
        /// <summary>
        /// Raw JSON served verbatim by /v1/launcher/latest; null means no launcher release exists,
        /// which gives 404. Launcher publish replaces it, and launcher download parses its version.
        /// </summary>
        public string LauncherLatest;
        /// <summary>
        /// When set, a launcher download returns these bytes instead of the stored object, but only
        /// after the version and object lookup has passed.
        /// </summary>
        public byte[] LauncherServeOverride;

        // ── state ──
        private class User { public string Id, Email, Password, Otp, DisplayName, AccountNo; public bool Confirmed; public string Role = "user"; }
        /// <summary>
        /// Guards every private collection and the counter. Handle holds it for the whole routing
        /// of a request, and the public helpers take it as well.
        /// </summary>
        private readonly object gate = new object();
        private readonly List<User> users = new List<User>();
        /// <summary>
        /// access maps access token to user id, and refresh maps refresh token to user id. A
        /// refresh token is removed when it is exchanged, so it works once. An access token is
        /// removed only by logout; the expires_in value that Issue sends is never enforced.
        /// </summary>
        private readonly Dictionary<string, string> access = new Dictionary<string, string>(), refresh = new Dictionary<string, string>();
        /// <summary>
        /// Non-admins see only games with Published set; a Price of zero makes the game
        /// downloadable by every signed-in user.
        /// </summary>
        private class G { public string Id, Title; public decimal Price; public bool Published; }
        private readonly Dictionary<string, G> games = new Dictionary<string, G>();
        /// <summary>
        /// Current marks the one release per game that is listed and served. PutRelease and publish
        /// clear Current on the game's other releases before adding a new one. Key indexes Objects.
        /// </summary>
        public class Rel { public string GameId, Version, Key, Sha, Exe, Notes = ""; public long Size; public bool Current; }
        public readonly List<Rel> Releases = new List<Rel>();
        /// <summary>
        /// Holds "userId|gameId" strings added by Grant and checked in CanDownload.
        /// </summary>
        private readonly HashSet<string> entitlements = new HashSet<string>();
        /// <summary>
        /// Object store keyed by storage key, holding game zips and launcher exes. It is filled by
        /// PutRelease and by multipart complete, and a repeated key overwrites the stored bytes.
        /// </summary>
        public readonly Dictionary<string, byte[]> Objects = new Dictionary<string, byte[]>();
        /// <summary>
        /// Parts is sorted by part number, but complete joins parts in the order its request lists
        /// them, not in this order.
        /// </summary>
        private class Upload { public string Key; public SortedDictionary<int, byte[]> Parts = new SortedDictionary<int, byte[]>(); }
        private readonly Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();
        /// <summary>
        /// Counters for callers to read back. Each one is incremented only in its own branch of the
        /// worker or membership routes.
        /// </summary>
        public int Cancels, PartsReceived, Aborts, Completes, StatusCalls;

        // ── membership ──
        private readonly Dictionary<string, DateTime> memberUntil = new Dictionary<string, DateTime>();
        /// <summary>
        /// Status moves PENDING to PAID_AT_GATEWAY through MarkPaid, then to SUCCEEDED on the next
        /// Settle. Cancel moves PENDING to FAILED. Days comes from the plan chosen at creation.
        /// </summary>
        private class Pay { public string Id, User, Status = "PENDING"; public int Days = 30; }
        private readonly Dictionary<string, Pay> pays = new Dictionary<string, Pay>();
        /// <summary>
        /// When false, /v1/ticket answers 503 not_initialized before any other check.
        /// </summary>
        public bool TicketsReady = true;
        /// <summary>
        /// When 0 or more, the next game download sends its headers and only this many body bytes,
        /// then closes. It is reset to -1 after one use, so only one download is cut.
        /// </summary>
        public long DropNextDownloadAfter = -1;

        /// <summary>
        /// One row per streaming user, replaced whole on each heartbeat. Seen is the time of the
        /// latest heartbeat, and live_now drops a row once it is 150 seconds old.
        /// </summary>
        public class LiveRow
        {
            public string UserId, Game, Tiktok, Nick, Avatar;
            public int Viewers;
            public DateTime Seen;
        }
        /// <summary>
        /// Keyed by user id, so each user has at most one live row.
        /// </summary>
        public readonly Dictionary<string, LiveRow> LiveRows = new Dictionary<string, LiveRow>();
        /// <summary>
        /// Holds "follower|streamer" user id pairs.
        /// </summary>
        public readonly HashSet<string> LiveFollows = new HashSet<string>();
        /// <summary>
        /// Holds user ids that an admin has hidden from live_now.
        /// </summary>
        public readonly HashSet<string> LiveHidden = new HashSet<string>();
        public int LiveHeartbeats, LiveEnds;

        private static readonly Regex KeyRe =
            new Regex("^games/[a-z0-9][a-z0-9._-]{0,63}/[A-Za-z0-9][A-Za-z0-9._-]{0,31}/[A-Za-z0-9][A-Za-z0-9._-]{0,99}\\.zip$");

        /// <summary>
        /// Loopback base address with the chosen port and no trailing slash.
        /// </summary>
        public string Url { get; private set; }

        public FakeSupabase()
        {
            // The port is read after Start, when the listener is bound and port 0 has been
            // replaced by a real one.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            // A background thread, so it does not keep the process alive if Dispose is never
            // called.
            thread = new Thread(Loop) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Stopping the listener makes the blocking AcceptTcpClient in Loop throw, and Loop then
        /// returns. A request already inside Handle runs to the end, and the thread is not joined.
        /// </summary>
        public void Dispose()
        {
            running = false;
            try { listener.Stop(); } catch { }
        }

        // helpers for the test to read back state
        public string OtpFor(string email) { lock (gate) { return Find(email).Otp; } }
        /// <summary>
        /// These helpers take gate so their reads and writes do not interleave with a request being
        /// routed.
        /// </summary>
        public void SetRole(string email, string role) { lock (gate) Find(email).Role = role; }
        public string DisplayNameOf(string email) { lock (gate) return Find(email).DisplayName; }
        /// <summary>
        /// Exact, case-sensitive match on the address; null when absent. Signup refuses a second
        /// account through this check, so each exact address has at most one user.
        /// </summary>
        private User Find(string email) { return users.FirstOrDefault(u => u.Email == email); }

        /// <summary>
        /// Serves connections one after another on this one thread. Any exception from Handle is
        /// swallowed and the using block closes the client, so a request that throws while being
        /// parsed or routed gets a closed connection and no response.
        /// </summary>
        private void Loop()
        {
            while (running)
            {
                TcpClient c;
                // Throws once Dispose stops the listener; returning here ends the thread.
                try { c = listener.AcceptTcpClient(); } catch { return; }
                try { using (c) Handle(c); } catch { }
            }
        }

        /// <summary>
        /// Reads header bytes one at a time so that no body byte is consumed with the head, then
        /// reads exactly Content-Length body bytes. It routes under gate and writes a single
        /// response with Connection: close.
        /// </summary>
        private void Handle(TcpClient c)
        {
            // A client that stalls for 5 seconds makes a read throw, and Loop catches it.
            c.ReceiveTimeout = 5000;
            var stream = c.GetStream();
            // read until headers end
            var head = new List<byte>();
            while (true)
            {
                int b = stream.ReadByte();
                // End of stream before the blank line: return without sending a response.
                if (b < 0) return;
                head.Add((byte)b);
                int n = head.Count;
                // Stops at the first CR LF CR LF, which is bytes 13 10 13 10.
                if (n >= 4 && head[n - 4] == 13 && head[n - 3] == 10 && head[n - 2] == 13 && head[n - 1] == 10) break;
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The request line is "METHOD path version", so Path keeps the query string, and
            // routes compare against it whole, for example token?grant_type=password.
            var first = lines[0].Split(' ');
            var r = new Req { Method = first[0], Path = first[1] };
            int len = 0;
            foreach (var l in lines.Skip(1))
            {
                // Lines with no colon, including the empty strings left by the final CR LF pair,
                // are skipped. Names are lowercased, values are trimmed, and a repeated header
                // overwrites the earlier one.
                int k = l.IndexOf(':');
                if (k < 0) continue;
                string key = l.Substring(0, k).Trim().ToLowerInvariant(), val = l.Substring(k + 1).Trim();
                if (key == "apikey") r.ApiKey = val;
                if (key == "authorization") r.Authorization = val;
                if (key == "x-supabase-api-version") r.ApiVersion = val;
                if (key == "range") r.Range = val;
                // Without Content-Length the length stays 0 and the body is empty.
                if (key == "content-length") len = int.Parse(val, System.Globalization.CultureInfo.InvariantCulture);
            }
            var body = new byte[len];
            int got = 0;
            // Loops over short reads. If the peer closes early, got stays below len and only the
            // bytes received are kept.
            while (got < len) { int x = stream.Read(body, got, len - got); if (x <= 0) break; got += x; }
            r.Body = Encoding.UTF8.GetString(body, 0, got);
            r.Raw = body.Take(got).ToArray();

            int status; string json; byte[] bin = null;
            var extra = new List<string>();
            // -1 means send the whole body; RouteWorker sets it only for a download that should be
            // cut.
            long drop = -1;
            lock (gate)
            {
                Requests.Add(r);
                // Ordinal prefix test: /v1/ paths go to the worker routes, which may return binary
                // data and extra headers. All other paths go to the JSON-only Route.
                if (r.Path.StartsWith("/v1/", StringComparison.Ordinal)) RouteWorker(r, out status, out json, out bin, extra, ref drop);
                else Route(r, out status, out json);
            }
            // Binary output wins over JSON, and a null JSON string becomes an empty body.
            var payload = bin ?? Encoding.UTF8.GetBytes(json ?? "");
            // The reason phrase is "OK" below 300 and "Error" otherwise. Any binary body is
            // labelled application/zip, including a launcher exe.
            var headOut =
                "HTTP/1.1 " + status + " " + (status < 300 ? "OK" : "Error") + "\r\n" +
                "Content-Type: " + (bin != null ? "application/zip" : "application/json; charset=utf-8") + "\r\n" +
                "Content-Length: " + payload.Length + "\r\n" +
                string.Concat(extra.Select(h => h + "\r\n")) +
                "Connection: close\r\n\r\n";
            var o = Encoding.ASCII.GetBytes(headOut);
            stream.Write(o, 0, o.Length);
            // When drop is set below the payload length, Content-Length still states the full size
            // but only drop bytes are written. The client therefore sees a short body when Loop
            // closes the socket. A drop of 0 sends headers only.
            if (drop >= 0 && drop < payload.Length)
            {
                stream.Write(payload, 0, (int)drop);
                stream.Flush();
            }
            else
            {
                stream.Write(payload, 0, payload.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Every JSON body goes through Storage.Json.Serialize. Err builds the {code, message}
        /// error shape used by the auth and worker routes.
        /// </summary>
        private static string J(object o) { return Storage.Json.Serialize(o); }
        private static string Err(string code, string msg)
        { return J(new Dictionary<string, object> { ["code"] = code, ["message"] = msg }); }

        /// <summary>
        /// Bumps the shared counter and registers both tokens with that number: counter 4 yields
        /// at-5 and rt-5. The expires_in and expires_at values are sent but never checked by
        /// Bearer.
        /// </summary>
        private string Issue(User u)
        {
            counter++;
            string at = "at-" + counter, rt = "rt-" + counter;
            access[at] = u.Id;
            refresh[rt] = u.Id;
            return J(new Dictionary<string, object>
            {
                ["access_token"] = at, ["token_type"] = "bearer", ["expires_in"] = 3600,
                ["expires_at"] = Net.UnixNow() + 3600, ["refresh_token"] = rt,
                ["user"] = new Dictionary<string, object> { ["id"] = u.Id, ["email"] = u.Email }
            });
        }

        /// <summary>
        /// Takes the text after "Bearer " with that exact case and one space. A missing header or
        /// another scheme gives an empty string, which is never a key, so the result is null.
        /// </summary>
        private User Bearer(Req r)
        {
            string at = r.Authorization.StartsWith("Bearer ") ? r.Authorization.Substring(7) : "";
            string id;
            return access.TryGetValue(at, out id) ? users.First(u => u.Id == id) : null;
        }

        /// <summary>
        /// Wraps the row in a one-element array, the list shape a PostgREST select returns, and
        /// sends account_no as a number.
        /// </summary>
        private object ProfileJson(User u)
        {
            return new[] { new Dictionary<string, object>
            { ["account_no"] = long.Parse(u.AccountNo, System.Globalization.CultureInfo.InvariantCulture),
              ["display_name"] = u.DisplayName, ["role"] = u.Role } };
        }

        /// <summary>
        /// Parses the body as a JSON object; an empty body or a non-object body becomes an empty
        /// dictionary. The apikey check runs before route matching, so an unknown path with a wrong
        /// key gets 401, not 404.
        /// </summary>
        private void Route(Req r, out int status, out string json)
        {
            var body = string.IsNullOrEmpty(r.Body)
                ? new Dictionary<string, object>()
                : (Storage.Json.DeserializeObject(r.Body) as Dictionary<string, object>) ?? new Dictionary<string, object>();
            string email = OnlineConfig.Str(body, "email");
            status = 200; json = "{}";

            if (r.ApiKey != "sb_publishable_testkey")
            { status = 401; json = Err("no_api_key", "Invalid API key"); return; }

            // Sign-up branch: an already-used address is answered first, before any new account is
            // built.
            if (r.Method == "POST" && r.Path == "/auth/v1/signup")
            {
                if (Find(email) != null)
                {
                    // Supabase returns the same fake-success shape when the address is taken,
                    // so the app cannot be used to ask which addresses already have accounts.
                    if (ConfirmRequired)
                        json = J(new Dictionary<string, object> { ["id"] = Guid.NewGuid().ToString(), ["email"] = email });
                    else
                    { status = 422; json = Err("user_already_exists", "User already registered"); }
                    return;
                }
                var data = body.ContainsKey("data") ? body["data"] as Dictionary<string, object> : null;
                string name = OnlineConfig.Str(data, "display_name").Trim();
                // Otp and AccountNo come from the user count before the add. The first user gets
                // 100000 and 20000001. The second gets 100000 + 7919 = 107919 and 20000138. The
                // modulo keeps the Otp within 100000 to 999999.
                var u = new User { Id = Guid.NewGuid().ToString(), Email = email, Password = OnlineConfig.Str(body, "password"),
                    Otp = (100000 + users.Count * 7919 % 900000).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Confirmed = !ConfirmRequired,
                    AccountNo = (20000001 + users.Count * 137).ToString(System.Globalization.CultureInfo.InvariantCulture) };
                // With no display name given, the part before @ is used, so "ann@host" becomes
                // "ann".
                u.DisplayName = name != "" ? name : email.Split('@')[0];
                users.Add(u);
                // When confirmation is required, no session is returned and the user must verify
                // the OTP first; otherwise the user is signed in at once.
                json = ConfirmRequired
                    ? J(new Dictionary<string, object> { ["id"] = u.Id, ["email"] = u.Email, ["confirmation_sent_at"] = DateTime.UtcNow.ToString("o") })
                    : Issue(u);
            }
            else if (r.Method == "POST" && r.Path == "/auth/v1/token?grant_type=password")
            {
                var u = Find(email);
                // An unknown address and a wrong password get the same answer. The unconfirmed
                // check runs only after the password matches.
                if (u == null || u.Password != OnlineConfig.Str(body, "password"))
                { status = 400; json = Err("invalid_credentials", "Invalid login credentials"); }
                else if (!u.Confirmed)
                { status = 400; json = Err("email_not_confirmed", "Email not confirmed"); }
                else json = Issue(u);
            }
            else if (r.Method == "POST" && r.Path == "/auth/v1/token?grant_type=refresh_token")
            {
                string id, rt = OnlineConfig.Str(body, "refresh_token");
                // The refresh token is removed and a new pair is issued, so each refresh token
                // works once. The old access token stays valid.
                if (!refresh.TryGetValue(rt, out id))
                { status = 400; json = Err("refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found"); }
                else { refresh.Remove(rt); json = Issue(users.First(x => x.Id == id)); }
            }
            else if (r.Method == "POST" && r.Path == "/auth/v1/verify")
            {
                var u = Find(email);
                string type = OnlineConfig.Str(body, "type");
                // The type must be email or recovery. On success Otp is raised by one, from 100000
                // to 100001, so the same code cannot verify twice.
                if (u == null || u.Otp != OnlineConfig.Str(body, "token") || (type != "email" && type != "recovery"))
                { status = 403; json = Err("otp_expired", "Token has expired or is invalid"); }
                else
                {
                    u.Confirmed = true;
                    u.Otp = (int.Parse(u.Otp) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    json = Issue(u);
                }
            }
            else if (r.Method == "POST" && (r.Path == "/auth/v1/resend" || r.Path == "/auth/v1/recover"))
            {
                // Answers {} whether or not the address exists.
                json = "{}";
            }
            else if (r.Method == "GET" && r.Path == "/auth/v1/settings")
            {
                // mailer_autoconfirm mirrors the inverse of ConfirmRequired, so the client can
                // tell in advance whether signup returns a session.
                json = J(new Dictionary<string, object> {
                    ["external"] = new Dictionary<string, object> { ["email"] = true },
                    ["disable_signup"] = false,
                    ["mailer_autoconfirm"] = !ConfirmRequired });
            }
            else if (r.Method == "PUT" && r.Path == "/auth/v1/user")
            {
                var u = Bearer(r);
                if (u == null) { status = 401; json = Err("bad_jwt", "invalid JWT"); return; }
                // Only the password changes, and it applies to the next password grant; tokens
                // already issued stay valid.
                u.Password = OnlineConfig.Str(body, "password");
                json = J(new Dictionary<string, object> { ["id"] = u.Id, ["email"] = u.Email });
            }
            else if (r.Method == "POST" && r.Path.StartsWith("/auth/v1/logout"))
            {
                // Matched by prefix so that a query such as a scope parameter still routes here.
                // Only the access token is removed; refresh tokens issued with it remain usable.
                var u = Bearer(r);
                if (u == null) { status = 401; json = Err("bad_jwt", "invalid JWT"); return; }
                string tok = r.Authorization.Substring(7);
                LoggedOut.Add(tok);
                access.Remove(tok);
                status = 204; json = "";
            }
            else if (r.Path.StartsWith("/rest/v1/games") || r.Path.StartsWith("/rest/v1/game_releases")
                     || r.Path.StartsWith("/rest/v1/rpc/obvoria_"))
            {
                // These routes check the bearer token themselves, after their own missing-table
                // switch.
                RouteDownloads(r, body, out status, out json);
            }
            else if (r.Path.StartsWith("/rest/v1/profiles"))
            {
                // Check order: missing table gives 404, then a bad token gives 401 with a
                // PostgREST-style code, then the row filter applies.
                if (ProfilesMissing) { status = 404; json = J(new Dictionary<string, object> {
                    ["code"] = "PGRST205", ["message"] = "Could not find the table 'public.profiles' in the schema cache" }); return; }
                var u = Bearer(r);
                if (u == null) { status = 401; json = J(new Dictionary<string, object> {
                    ["code"] = "PGRST301", ["message"] = "JWT expired" }); return; }
                // Without an id=eq filter naming the caller's own id, the answer is an empty list
                // rather than an error, so other users' rows are never returned.
                if (!r.Path.Contains("id=eq." + u.Id)) { json = "[]"; return; }
                // Only display_name may be written; a patch reaching role or account_no is refused.
                if (r.Method == "PATCH")
                {
                    // Refused by key presence alone, whatever the values. Methods other than PATCH
                    // return the row unchanged.
                    if (body.ContainsKey("role") || body.ContainsKey("account_no"))
                    { status = 403; json = J(new Dictionary<string, object> {
                        ["code"] = "42501", ["message"] = "permission denied for table profiles" }); return; }
                    u.DisplayName = OnlineConfig.Str(body, "display_name");
                }
                json = J(ProfileJson(u));
            }
            else { status = 404; json = Err("not_found", "no route"); }
        }

        // ── downloads / releases ──
        public bool DownloadsMissing { get; set; }
        /// <summary>
        /// When true, every pay route returns 503 payments_off; ticket and admin init still answer,
        /// and init reports the flag.
        /// </summary>
        public bool PaymentsOff { get; set; }
        /// <summary>
        /// When true, /v1/ticket returns a ticket string that does not have the
        /// payload-dot-signature shape.
        /// </summary>
        public bool BadTicket { get; set; }

        /// <summary>
        /// Only marks the payment; membership is extended when the next status or cancel call
        /// settles it.
        /// </summary>
        public void MarkPaid(string id) { lock (gate) pays[id].Status = "PAID_AT_GATEWAY"; }

        /// <summary>
        /// Needs a stored end strictly later than now; a null user is never a member.
        /// </summary>
        private bool IsMember(User u)
        { DateTime t; return u != null && memberUntil.TryGetValue(u.Id, out t) && t > DateTime.UtcNow; }
        /// <summary>
        /// Stacks onto an active membership, and starts from now otherwise. An end 10 days away
        /// plus 30 days lands 40 days from now; an end last week plus 30 days lands 30 days from
        /// now.
        /// </summary>
        private DateTime Extend(string userId, int days)
        {
            DateTime t;
            var basis = memberUntil.TryGetValue(userId, out t) && t > DateTime.UtcNow ? t : DateTime.UtcNow;
            memberUntil[userId] = basis.AddDays(days);
            return memberUntil[userId];
        }

        private Dictionary<string, object> Settle(Pay p)
        {
            // Extends only on the PAID_AT_GATEWAY to SUCCEEDED step, so repeated status calls
            // never extend twice.
            if (p.Status == "PAID_AT_GATEWAY") { p.Status = "SUCCEEDED"; Extend(p.User, p.Days); }
            DateTime t;
            var outJson = new Dictionary<string, object> { ["status"] = p.Status };
            // until is included only for a succeeded payment; PENDING and FAILED report the status
            // alone.
            if (p.Status == "SUCCEEDED" && memberUntil.TryGetValue(p.User, out t)) outJson["until"] = t.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            return outJson;
        }

        public void AddGame(string id, string title, decimal price, bool published)
        {
            // Replaces any game with the same id.
            lock (gate) games[id] = new G { Id = id, Title = title, Price = price, Published = published };
        }
        /// <summary>
        /// Entitlement keys use the same "userId|gameId" form that CanDownload builds.
        /// </summary>
        public void Grant(string email, string gameId) { lock (gate) entitlements.Add(Find(email).Id + "|" + gameId); }

        /// <summary>
        /// Lowercase hex SHA-256, 64 characters, used as a release's Sha by default.
        /// </summary>
        public static string Sha(byte[] data)
        {
            using (var s = System.Security.Cryptography.SHA256.Create())
                return string.Concat(s.ComputeHash(data).Select(x => x.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
        }

        public void PutRelease(string gameId, string version, byte[] zip, string exe, string shaOverride = null)
        {
            lock (gate)
            {
                // The key has the form games/<id>/<version>/<id>-<version>.zip, and the zip is
                // stored under it.
                string key = "games/" + gameId + "/" + version + "/" + gameId + "-" + version + ".zip";
                Objects[key] = zip;
                // Clears Current on the game's earlier releases but keeps them, so adding the same
                // version twice leaves two rows with only the newest current.
                foreach (var x in Releases.Where(x => x.GameId == gameId)) x.Current = false;
                // When shaOverride is given it becomes the recorded hash in place of the bytes'
                // hash; Size is always the real length.
                Releases.Add(new Rel { GameId = gameId, Version = version, Key = key, Sha = shaOverride ?? Sha(zip), Exe = exe, Size = zip.Length, Current = true });
            }
        }

        public string UserIdOf(string email) { lock (gate) return Find(email).Id; }

        /// <summary>
        /// RPC error shape with code P0001, used by the live and admin functions.
        /// </summary>
        private static string Pg(string m) { return J(new Dictionary<string, object> { ["code"] = "P0001", ["message"] = m }); }

        /// <summary>
        /// Reached only from RouteDownloads after the bearer check, so u is never null here. The
        /// path is cut down to the function name.
        /// </summary>
        private void RouteLive(Req r, Dictionary<string, object> b, User u, out int status, out string json)
        {
            status = 200; json = "null";
            string path = r.Path.Substring("/rest/v1/rpc/".Length);
            // One prefix check guards every obvoria_admin_ function before dispatch.
            if (path.StartsWith("obvoria_admin_") && u.Role != "admin")
            { status = 400; json = Pg("not_admin"); return; }

            if (path == "obvoria_live_heartbeat")
            {
                string game = OnlineConfig.Str(b, "p_game_id"), tt = OnlineConfig.Str(b, "p_tiktok");
                // The handle is checked before access, so a malformed handle gets 400 even for a
                // game the caller may not play.
                if (!Live.TiktokRe.IsMatch(tt)) { status = 400; json = Pg("bad_tiktok"); return; }
                // Streaming a game needs the same access rule as downloading it.
                if (!CanDownload(u, game)) { status = 403; json = Pg("not_allowed"); return; }
                LiveHeartbeats++;
                // A viewer count that fails to parse becomes 0, and negative counts are clamped to
                // 0.
                int v; int.TryParse(OnlineConfig.Str(b, "p_viewers"), out v);
                LiveRows[u.Id] = new LiveRow { UserId = u.Id, Game = game, Tiktok = tt,
                    Nick = OnlineConfig.Str(b, "p_nickname"), Avatar = OnlineConfig.Str(b, "p_avatar"),
                    Viewers = Math.Max(0, v), Seen = DateTime.UtcNow };
                json = "{\"ok\":true}";
            }
            else if (path == "obvoria_live_end")
            { LiveEnds++; LiveRows.Remove(u.Id); status = 204; json = ""; }
            else if (path == "obvoria_live_now")
            {
                // Drops hidden streamers and rows whose last heartbeat is 150 seconds or older,
                // then sorts by viewers, highest first. The caller's own row is kept and flagged
                // is_me.
                var rows = LiveRows.Values.Where(x => !LiveHidden.Contains(x.UserId) && (DateTime.UtcNow - x.Seen).TotalSeconds < 150)
                    .OrderByDescending(x => x.Viewers);
                // game_title falls back to the game id when no game with that id is stored;
                // following is computed for the calling user.
                json = J(rows.Select(x => new Dictionary<string, object>
                {
                    ["streamer_id"] = x.UserId, ["tiktok"] = x.Tiktok, ["nickname"] = x.Nick,
                    ["avatar_url"] = x.Avatar, ["viewers"] = x.Viewers, ["game_id"] = x.Game,
                    ["game_title"] = games.ContainsKey(x.Game) ? games[x.Game].Title : x.Game,
                    ["started_at"] = x.Seen.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                    ["following"] = LiveFollows.Contains(u.Id + "|" + x.UserId), ["is_me"] = (x.UserId == u.Id)
                }).ToArray());
            }
            else if (path == "obvoria_live_follow")
            {
                string who = OnlineConfig.Str(b, "p_streamer");
                // Self-follow is refused; any other streamer id is accepted without checking that
                // it exists.
                if (who == u.Id) { status = 400; json = Pg("bad_streamer"); return; }
                // Only "true", in any case, follows; any other value unfollows.
                if (string.Equals(OnlineConfig.Str(b, "p_follow"), "true", StringComparison.OrdinalIgnoreCase)) LiveFollows.Add(u.Id + "|" + who);
                else LiveFollows.Remove(u.Id + "|" + who);
                status = 204; json = "";
            }
            else if (path == "obvoria_admin_live_hide")
            {
                string who = OnlineConfig.Str(b, "p_streamer");
                // Only "true", in any case, hides; any other value unhides.
                if (string.Equals(OnlineConfig.Str(b, "p_hidden"), "true", StringComparison.OrdinalIgnoreCase)) LiveHidden.Add(who);
                else LiveHidden.Remove(who);
                status = 204; json = "";
            }
            else if (path == "obvoria_admin_overview")
            {
                // Fixture has one succeeded 199 payment this month.
                json = J(new Dictionary<string, object>
                {
                    ["users_total"] = users.Count, ["users_month"] = users.Count,
                    ["admins"] = users.Count(x => x.Role == "admin"),
                    ["members_active"] = memberUntil.Values.Count(t => t > DateTime.UtcNow),
                    ["revenue_total"] = 19900, ["revenue_month"] = 19900, ["paid_month"] = 1,
                    ["pending_now"] = 0, ["live_now"] = LiveRows.Count
                });
            }
            else if (path == "obvoria_admin_payments")
            {
                // Returns one constant row no matter which payments are stored.
                json = J(new object[] { new Dictionary<string, object> {
                    ["created_at"] = "2026-11-30T10:00:00Z", ["paid_at"] = "2026-11-30T10:01:00Z",
                    ["email"] = "player@example.com", ["display_name"] = "Player", ["provider"] = "stripe",
                    ["amount_satang"] = 19900, ["days"] = 30, ["status"] = "succeeded", ["note"] = ""
                } });
            }
            else if (path == "obvoria_admin_users")
            {
                // An empty query lists every user. Otherwise a user matches on a substring of the
                // lowercased email or display name, or on an exact account number, so "20000138"
                // finds the second user and "2000" does not match by number.
                string q = OnlineConfig.Str(b, "p_query").ToLowerInvariant();
                var rows = users.Where(x => q == "" || x.Email.ToLowerInvariant().Contains(q)
                    || (x.DisplayName ?? "").ToLowerInvariant().Contains(q) || x.AccountNo == q)
                    .Select(x =>
                    {
                        // member_until is null unless membership is active, unlike
                        // obvoria_my_membership, which reports expired ends too.
                        DateTime t; bool m = memberUntil.TryGetValue(x.Id, out t) && t > DateTime.UtcNow;
                        return new Dictionary<string, object>
                        { ["user_id"] = x.Id, ["email"] = x.Email, ["display_name"] = x.DisplayName ?? "",
                          ["account_no"] = long.Parse(x.AccountNo, System.Globalization.CultureInfo.InvariantCulture),
                          ["role"] = x.Role,
                          ["member_until"] = m ? t.ToString("o", System.Globalization.CultureInfo.InvariantCulture) : null,
                          ["created_at"] = "2026-11-01T00:00:00Z", ["last_sign_in_at"] = null,
                          ["live_hidden"] = LiveHidden.Contains(x.Id) };
                    });
                json = J(rows.ToArray());
            }
            else if (path == "obvoria_admin_set_role")
            {
                // The email match ignores case. Changing one's own role is refused, and the new
                // role is stored as given without any check.
                var t = users.FirstOrDefault(x => string.Equals(x.Email, OnlineConfig.Str(b, "p_email"), StringComparison.OrdinalIgnoreCase));
                if (t == null) { status = 400; json = Pg("no_such_user"); return; }
                if (t.Id == u.Id) { status = 400; json = Pg("cannot_change_self"); return; }
                t.Role = OnlineConfig.Str(b, "p_role"); status = 204; json = "";
            }
            else { status = 404; json = J(new Dictionary<string, object> { ["code"] = "PGRST202", ["message"] = "Could not find the function" }); }
        }

        /// <summary>
        /// Admins may download anything, including unpublished or unknown games. Anyone else needs
        /// a published game that is free, or an active membership, or a grant. For example, a
        /// published paid game is refused to a non-member until Extend or Grant runs.
        /// </summary>
        private bool CanDownload(User u, string gameId)
        {
            if (u == null) return false;
            if (u.Role == "admin") return true;
            G g;
            if (!games.TryGetValue(gameId, out g) || !g.Published) return false;
            return g.Price == 0 || IsMember(u) || entitlements.Contains(u.Id + "|" + gameId);
        }

        /// <summary>
        /// Finds field=eq.value after ? or &amp; and returns it unescaped, or null when absent:
        /// "?game_id=eq.abc&amp;select=*" gives "abc".
        /// </summary>
        private static string QueryEq(string path, string field)
        {
            var m = Regex.Match(path, "[?&]" + field + "=eq\\.([^&]*)");
            return m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : null;
        }

        // ── games / releases (rest) ──
        private void RouteDownloads(Req r, Dictionary<string, object> b, out int status, out string json)
        {
            status = 200; json = "[]";
            if (DownloadsMissing) { status = 404; json = J(new Dictionary<string, object> {
                ["code"] = "PGRST205", ["message"] = "Could not find the table 'public.games' in the schema cache" }); return; }
            var u = Bearer(r);
            if (u == null) { status = 401; json = J(new Dictionary<string, object> {
                ["code"] = "PGRST301", ["message"] = "JWT expired" }); return; }

            // Live and admin functions go to RouteLive; the other obvoria_ RPCs are handled below.
            if (r.Path.StartsWith("/rest/v1/rpc/obvoria_live_") || r.Path.StartsWith("/rest/v1/rpc/obvoria_admin_"))
            { RouteLive(r, b, u, out status, out json); return; }

            if (r.Method == "GET" && r.Path.StartsWith("/rest/v1/games?"))
            {
                // Non-admins see only published games. The is_published=is.true filter hides
                // unpublished games from admins too.
                json = J(games.Values.Where(g => g.Published || u.Role == "admin")
                    .Where(g => !r.Path.Contains("is_published=is.true") || g.Published)
                    .Select(g => new Dictionary<string, object> { ["id"] = g.Id, ["title"] = g.Title, ["price_thb"] = g.Price }).ToArray());
            }
            else if (r.Method == "GET" && r.Path.StartsWith("/rest/v1/game_releases?"))
            {
                // Lists only current releases the caller may download, optionally limited to one
                // game.
                string gid = QueryEq(r.Path, "game_id");
                // Same predicate as obvoria_can_download before anyone reaches for a URL.
                json = J(Releases.Where(x => x.Current && CanDownload(u, x.GameId) && (gid == null || x.GameId == gid)).Select(x =>
                    new Dictionary<string, object> { ["game_id"] = x.GameId, ["version"] = x.Version, ["object_key"] = x.Key,
                        ["size_bytes"] = x.Size, ["sha256"] = x.Sha, ["exe_path"] = x.Exe, ["notes"] = x.Notes }).ToArray());
            }
            else if (r.Method == "POST" && r.Path == "/rest/v1/rpc/obvoria_is_admin")
            { json = u.Role == "admin" ? "true" : "false"; }
            else if (r.Method == "POST" && r.Path == "/rest/v1/rpc/obvoria_my_membership")
            {
                // until is reported even when expired or revoked, while is_member applies the
                // strict check in IsMember. The prices and day counts are constants.
                DateTime t; bool has = memberUntil.TryGetValue(u.Id, out t);
                json = J(new Dictionary<string, object> { ["is_member"] = IsMember(u),
                    ["until"] = has ? t.ToString("o", System.Globalization.CultureInfo.InvariantCulture) : null,
                    ["is_admin"] = (u.Role == "admin"), ["price_satang"] = 19900, ["days"] = 30,
                    ["yearly_price_satang"] = 199000, ["yearly_days"] = 365 });
            }
            else if (r.Method == "POST" && (r.Path == "/rest/v1/rpc/obvoria_grant_membership" || r.Path == "/rest/v1/rpc/obvoria_revoke_membership"))
            {
                // Both routes are admin-only. The target email is trimmed and matched without
                // regard to case.
                if (u.Role != "admin") { status = 403; json = J(new Dictionary<string, object> { ["code"] = "42501", ["message"] = "not_admin" }); return; }
                var t = users.FirstOrDefault(x => string.Equals(x.Email, OnlineConfig.Str(b, "p_email").Trim(), StringComparison.OrdinalIgnoreCase));
                if (t == null) { status = 400; json = J(new Dictionary<string, object> { ["code"] = "P0002", ["message"] = "no_such_user" }); return; }
                if (r.Path.EndsWith("grant_membership"))
                {
                    // Days must lie in 1–366; the response is the new end as a JSON string.
                    int n = int.Parse(OnlineConfig.Str(b, "p_days"), System.Globalization.CultureInfo.InvariantCulture);
                    if (n < 1 || n > 366) { status = 400; json = J(new Dictionary<string, object> { ["code"] = "22023", ["message"] = "bad_days" }); return; }
                    json = J(Extend(t.Id, n).ToString("o", System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    // Revoke sets the end to now, so IsMember is false from here on, while
                    // obvoria_my_membership still reports that end time.
                    memberUntil[t.Id] = DateTime.UtcNow; status = 204; json = "";
                }
            }
            else if (r.Method == "POST" && r.Path == "/rest/v1/rpc/obvoria_publish_release")
            {
                // Admin-only. The key must match KeyRe and must already be uploaded into Objects.
                if (u.Role != "admin") { status = 403; json = J(new Dictionary<string, object> { ["code"] = "42501", ["message"] = "not_admin" }); return; }
                string id = OnlineConfig.Str(b, "p_game_id"), version = OnlineConfig.Str(b, "p_version");
                string key = OnlineConfig.Str(b, "p_object_key");
                if (!KeyRe.IsMatch(key) || !Objects.ContainsKey(key))
                { status = 400; json = J(new Dictionary<string, object> { ["code"] = "23514", ["message"] = "bad object_key" }); return; }
                // Overwrites the game's title and price and marks it published.
                games[id] = new G { Id = id, Title = OnlineConfig.Str(b, "p_title"),
                    Price = decimal.Parse(OnlineConfig.Str(b, "p_price_thb"), System.Globalization.CultureInfo.InvariantCulture), Published = true };
                foreach (var x in Releases.Where(x => x.GameId == id)) x.Current = false;
                // Republishing a version replaces its old row, so each version has one row, and
                // the new row is the current one.
                Releases.RemoveAll(x => x.GameId == id && x.Version == version);
                Releases.Add(new Rel { GameId = id, Version = version, Key = key,
                    Sha = OnlineConfig.Str(b, "p_sha256").ToLowerInvariant(), Exe = OnlineConfig.Str(b, "p_exe_path"),
                    Notes = OnlineConfig.Str(b, "p_notes"),
                    Size = long.Parse(OnlineConfig.Str(b, "p_size_bytes"), System.Globalization.CultureInfo.InvariantCulture), Current = true });
                // Returns the total number of release rows across all games.
                json = Releases.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else { status = 404; json = Err("not_found", "no route"); }
        }

        /// <summary>
        /// Health and launcher routes need no token and are tested first. Every later route needs a
        /// bearer token: a missing header gives no_token, and an unknown token gives
        /// session_expired.
        /// </summary>
        private void RouteWorker(Req r, out int status, out string json, out byte[] bin, List<string> extra, ref long drop)
        {
            status = 200; json = "{}"; bin = null;
            if (r.Method == "GET" && r.Path == "/v1/health")
            {
                json = J(new Dictionary<string, object> { ["ok"] = true, ["service"] = "obvoria-download", ["storage"] = true, ["auth"] = true });
                return;
            }
            if (r.Method == "GET" && r.Path == "/v1/launcher/latest")
            {
                if (LauncherLatest == null) { status = 404; json = Err("no_release", "ยังไม่มี"); return; }
                json = LauncherLatest;
                return;
            }
            if (r.Method == "GET" && r.Path.StartsWith("/v1/launcher/download/"))
            {
                string v2 = r.Path.Substring("/v1/launcher/download/".Length); byte[] z2;
                var parsed = LauncherLatest == null ? null : Storage.Json.DeserializeObject(LauncherLatest) as Dictionary<string, object>;
                // Only the version named in LauncherLatest is served; an older stored exe still
                // gets 404.
                if (LauncherLatest == null || OnlineConfig.Str(parsed, "version") != v2 || !Objects.TryGetValue("launcher/" + v2 + "/JalneTix.exe", out z2))
                { status = 404; json = Err("not_latest", "ไม่ใช่เวอร์ชันล่าสุด"); return; }
                bin = LauncherServeOverride ?? z2; return;
            }
            if (string.IsNullOrEmpty(r.Authorization))
            { status = 401; json = Err("no_token", "ต้องเข้าสู่ระบบก่อนดาวน์โหลด"); return; }
            var u = Bearer(r);
            if (u == null) { status = 401; json = Err("session_expired", "เซสชันหมดอายุ กรุณาเข้าสู่ระบบอีกครั้ง"); return; }

            if (r.Method == "GET" && r.Path.StartsWith("/v1/download/"))
            {
                // The game id is unescaped. One 403 covers both a denied game and a game without a
                // current release.
                string id = Uri.UnescapeDataString(r.Path.Substring("/v1/download/".Length));
                var rel = Releases.FirstOrDefault(x => x.GameId == id && x.Current && CanDownload(u, id));
                if (rel == null) { status = 403; json = Err("no_access", "ไม่มีสิทธิ์ดาวน์โหลดเกมนี้ หรือเกมยังไม่มีเวอร์ชันที่เผยแพร่"); return; }
                var data = Objects[rel.Key];
                long offset = 0;
                extra.Add("x-obvoria-version: " + rel.Version);
                extra.Add("Accept-Ranges: bytes");
                // Only the open-ended "bytes=N-" form is handled, with TrimEnd removing the dash.
                // On a 5000-byte zip, "bytes=1000-" gives 206, Content-Range bytes 1000-4999/5000
                // and a 4000-byte body; an offset of 5000 or more gives 416.
                if (r.Range.StartsWith("bytes="))
                {
                    offset = long.Parse(r.Range.Substring(6).TrimEnd('-'), System.Globalization.CultureInfo.InvariantCulture);
                    if (offset >= data.Length) { status = 416; json = Err("bad_range", "ช่วงข้อมูลที่ขอไม่ถูกต้อง"); return; }
                    status = 206;
                    extra.Add("Content-Range: bytes " + offset + "-" + (data.Length - 1) + "/" + data.Length);
                }
                bin = data.Skip((int)offset).ToArray();
                // Cut the connection mid-body on demand, after the headers are out.
                if (DropNextDownloadAfter >= 0) { drop = DropNextDownloadAfter; DropNextDownloadAfter = -1; }
            }
            else if (r.Path.StartsWith("/v1/pay/") || r.Path == "/v1/ticket" || r.Path == "/v1/admin/init")
            {
                // The bearer user is passed on, so each membership route needs a signed-in caller.
                RouteMembership(r, u, out status, out json);
            }
            else if (r.Path == "/v1/admin/launcher/publish" && r.Method == "POST")
            {
                // Admin-only. The exe must already be uploaded under launcher/<version>/, and its
                // size and hash must equal the body's values.
                if (u.Role != "admin") { status = 403; json = Err("not_admin", "เฉพาะบัญชีแอดมิน"); return; }
                var p = Storage.Json.DeserializeObject(r.Body) as Dictionary<string, object>;
                string v2 = OnlineConfig.Str(p, "version"); byte[] z2;
                if (!Objects.TryGetValue("launcher/" + v2 + "/JalneTix.exe", out z2))
                { status = 404; json = Err("missing_file", "ยังไม่ได้อัปโหลด"); return; }
                if (z2.LongLength.ToString(System.Globalization.CultureInfo.InvariantCulture) != OnlineConfig.Str(p, "size")
                    || GameInstaller.Sha256Bytes(z2) != OnlineConfig.Str(p, "sha256"))
                { status = 400; json = Err("hash_mismatch", "ไม่ตรง"); return; }
                var prev = LauncherLatest == null ? null : Storage.Json.DeserializeObject(LauncherLatest) as Dictionary<string, object>;
                // The version must compare above the current one; the first publish skips this
                // check. The signature is stored as sent.
                if (LauncherLatest != null && LauncherUpdater.Compare(v2, OnlineConfig.Str(prev, "version")) <= 0)
                { status = 409; json = Err("not_newer", "เวอร์ชันต้องใหม่กว่า"); return; }
                LauncherLatest = J(new Dictionary<string, object> { ["version"] = v2, ["sha256"] = OnlineConfig.Str(p, "sha256"),
                    ["size"] = z2.LongLength, ["notes"] = OnlineConfig.Str(p, "notes"), ["signature"] = OnlineConfig.Str(p, "signature") });
                json = LauncherLatest;
            }
            else if (r.Path.StartsWith("/v1/admin/upload/"))
            {
                // Admin-only; the text after the prefix is the action, with its query split off
                // and parsed.
                if (u.Role != "admin") { status = 403; json = Err("not_admin", "เฉพาะบัญชีแอดมินที่อัปโหลดเกมได้"); return; }
                string rest = r.Path.Substring("/v1/admin/upload/".Length);
                int q = rest.IndexOf('?');
                var query = Query(q >= 0 ? rest.Substring(q + 1) : "");
                if (q >= 0) rest = rest.Substring(0, q);
                var body = r.Method == "POST" && !string.IsNullOrEmpty(r.Body)
                    ? Storage.Json.DeserializeObject(r.Body) as Dictionary<string, object> : null;

                // The new upload id comes from the shared counter; nothing is stored in Objects
                // until complete.
                if (rest == "create" && r.Method == "POST")
                {
                    string key = OnlineConfig.Str(body, "key");
                    // Game zips must match KeyRe. Launcher exes must match launcher/<digits and
                    // dots>/JalneTix.exe.
                    if (!KeyRe.IsMatch(key) && !Regex.IsMatch(key, "^launcher/[0-9.]+/JalneTix\\.exe$"))
                    { status = 400; json = Err("bad_key", "ชื่อไฟล์ปลายทางไม่ถูกต้อง"); return; }
                    counter++;
                    string id = "up-" + counter;
                    uploads[id] = new Upload { Key = key };
                    json = J(new Dictionary<string, object> { ["key"] = key, ["uploadId"] = id });
                }
                else if (rest == "part" && r.Method == "PUT")
                {
                    string key, id, n;
                    // The key must equal the key given at create. The part number must be 1 or
                    // more and the body must not be empty. Sending the same part number again
                    // replaces it.
                    if (!query.TryGetValue("key", out key) || !query.TryGetValue("uploadId", out id) || !query.TryGetValue("part", out n) ||
                        !uploads.ContainsKey(id) || uploads[id].Key != key) { status = 400; json = Err("bad_part", "ข้อมูลส่วนไฟล์ไม่ถูกต้อง"); return; }
                    int part;
                    if (!int.TryParse(n, out part) || part < 1 || r.Raw.Length == 0) { status = 400; json = Err("bad_part", "ข้อมูลส่วนไฟล์ไม่ถูกต้อง"); return; }
                    uploads[id].Parts[part] = r.Raw;
                    PartsReceived++;
                    // The etag encodes the part number and length: part 2 of 1048576 bytes gives
                    // "etag-2-1048576".
                    json = J(new Dictionary<string, object> { ["partNumber"] = part, ["etag"] = "etag-" + part + "-" + r.Raw.Length });
                }
                else if (rest == "complete" && r.Method == "POST")
                {
                    string id = OnlineConfig.Str(body, "uploadId");
                    var parts = body != null && body.ContainsKey("parts") ? body["parts"] as object[] : null;
                    // A non-empty parts list is required. On any failure the upload is kept, so a
                    // later complete can retry.
                    if (!uploads.ContainsKey(id) || uploads[id].Key != OnlineConfig.Str(body, "key") || parts == null || parts.Length == 0)
                    { status = 400; json = Err("bad_complete", "ข้อมูลปิดการอัปโหลดไม่ถูกต้อง"); return; }
                    var ms = new MemoryStream();
                    // Parts are joined in the order the request lists them; stored parts left out
                    // of the list are dropped.
                    foreach (var o in parts.OfType<Dictionary<string, object>>())
                    {
                        int part = int.Parse(OnlineConfig.Str(o, "partNumber"), System.Globalization.CultureInfo.InvariantCulture);
                        byte[] data;
                        if (!uploads[id].Parts.TryGetValue(part, out data) ||
                            OnlineConfig.Str(o, "etag") != "etag-" + part + "-" + data.Length)
                        { status = 400; json = Err("bad_part", "etag ไม่ตรง"); return; }
                        ms.Write(data, 0, data.Length);
                    }
                    // Overwrites any object under the same key, then discards the upload.
                    Objects[uploads[id].Key] = ms.ToArray();
                    uploads.Remove(id);
                    Completes++;
                    json = J(new Dictionary<string, object> { ["key"] = OnlineConfig.Str(body, "key"), ["size"] = ms.Length });
                }
                else if (rest == "abort" && r.Method == "POST")
                {
                    // An unknown id is ignored, but Aborts still counts the call.
                    uploads.Remove(OnlineConfig.Str(body, "uploadId"));
                    Aborts++;
                    json = "{\"ok\":true}";
                }
                else { status = 405; json = Err("method", "ไม่รองรับคำขอนี้"); }
            }
            else { status = 404; json = Err("not_found", "ไม่พบ"); }
        }

        // POST /v1/pay/promptpay {plan} → QR fixture; GET /v1/pay/status; POST /v1/pay/cancel;
        // POST /v1/ticket; POST /v1/admin/init.
        private void RouteMembership(Req r, User u, out int status, out string json)
        {
            // The body is parsed only for POST; GET routes read their id from the query instead.
            status = 200; json = "{}";
            var body = r.Method == "POST" && !string.IsNullOrEmpty(r.Body)
                ? Storage.Json.DeserializeObject(r.Body) as Dictionary<string, object> : null;

            if (r.Path == "/v1/admin/init" && r.Method == "POST")
            {
                // Admin-only. The payments value reports the inverse of PaymentsOff.
                if (u.Role != "admin") { status = 403; json = Err("not_admin", "เฉพาะบัญชีแอดมิน"); return; }
                json = J(new Dictionary<string, object> { ["ok"] = true, ["kid"] = "of-play-v1", ["x"] = new string('A', 43), ["payments"] = !PaymentsOff });
            }
            else if (r.Path == "/v1/ticket" && r.Method == "POST")
            {
                // Not-ready must be a distinct answer from paywalled or signed-out, or the client
                // cannot know to stop and run the one-time /v1/admin/init.
                if (!TicketsReady) { status = 503; json = Err("not_initialized", "เซิร์ฟเวอร์ยังไม่ได้เตรียมระบบตั๋ว"); return; }
                // Check order: readiness, then the game id shape, then access.
                string game = OnlineConfig.Str(body, "gameId");
                if (!DownloadService.IdRe.IsMatch(game)) { status = 400; json = Err("bad_game", "รหัสเกมไม่ถูกต้อง"); return; }
                if (!CanDownload(u, game)) { status = 403; json = Err("not_member", "ต้องเป็นสมาชิก (199 บาท/เดือน) จึงเล่นเกมนี้ได้"); return; }
                // Carries (typ,game,uid) and nothing else.
                string p = Convert.ToBase64String(Encoding.UTF8.GetBytes(J(new Dictionary<string, object>
                { ["typ"] = "play", ["game"] = game, ["uid"] = u.Id })))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                json = J(new Dictionary<string, object>
                { ["ticket"] = (BadTicket ? "not a ticket" : p + "." + new string('s', 86)), ["expiresIn"] = 120 });
            }
            else if (PaymentsOff)
            {
                // The one answer that means "online play is closed, do not offer it". Everything
                // below may only be reached once the server can actually take money.
                status = 503; json = Err("payments_off", "ระบบชำระเงินยังไม่เปิดใช้งาน");
            }
            else if (r.Path == "/v1/pay/promptpay" && r.Method == "POST")
            {
                // A legacy caller that omits plan keeps the old monthly shape for its own
                // sake; anything else must name a plan the server knows.
                string plan = OnlineConfig.Str(body, "plan"); if (plan == "") plan = "monthly";
                // Only monthly or yearly is accepted; an empty plan was already turned into
                // monthly.
                if (plan != "monthly" && plan != "yearly") { status = 400; json = Err("bad_plan", "แพ็กสมาชิกไม่ถูกต้อง"); return; }
                // The amount and the length live with the plan, and nowhere else can
                // reach them.
                int amount = plan == "yearly" ? 199000 : 19900, days = plan == "yearly" ? 365 : 30;
                counter++;
                // The id is zero-padded to eight digits: counter 7 gives pi_FAKE00000007.
                string id = "pi_FAKE" + counter.ToString("D8", System.Globalization.CultureInfo.InvariantCulture);
                // Starts PENDING, owned by the caller, with the day count of the chosen plan.
                pays[id] = new Pay { Id = id, User = u.Id, Days = days };
                json = J(new Dictionary<string, object>
                {
                    ["paymentId"] = id, ["qrImageBase64"] = TinyPng, ["qrData"] = "00020101021230",
                    ["hostedUrl"] = "https://payments.stripe.com/promptpay/instructions/" + id,
                    ["expiry"] = DateTime.UtcNow.AddMinutes(15).ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                    ["amountSatang"] = amount, ["days"] = days, ["plan"] = plan, ["test"] = true
                });
            }
            else
            {
                // GET takes id from the query string, and other methods take it from the JSON
                // body.
                string id = r.Method == "GET"
                    ? Query(r.Path.Contains("?") ? r.Path.Substring(r.Path.IndexOf('?') + 1) : "").Where(kv => kv.Key == "id").Select(kv => kv.Value).FirstOrDefault()
                    : OnlineConfig.Str(body, "id");
                if (string.IsNullOrEmpty(id) || !Membership.PaymentIdRe.IsMatch(id)) { status = 400; json = Err("bad_payment", "รายการไม่ถูกต้อง"); return; }
                Pay p;
                // An unknown id and another user's id get the same 403, so the two cannot be told
                // apart.
                if (!pays.TryGetValue(id, out p) || p.User != u.Id) { status = 403; json = Err("not_yours", "ไม่ใช่รายการของบัญชีนี้"); return; }
                if (r.Path.StartsWith("/v1/pay/status") && r.Method == "GET")
                {
                    StatusCalls++;
                    json = J(Settle(p));
                }
                else if (r.Path == "/v1/pay/cancel" && r.Method == "POST")
                {
                    // Only a pending payment can fail. A payment already marked paid is settled to
                    // SUCCEEDED here instead, so a cancel after payment still grants membership.
                    if (p.Status == "PENDING") { p.Status = "FAILED"; Cancels++; }
                    json = J(Settle(p));
                }
                else { status = 404; json = Err("not_found", "ไม่พบ"); }
            }
        }

        /// <summary>
        /// Splits on &amp; and skips pairs with no '=' or an empty name; a later duplicate wins.
        /// Names and values are unescaped, but '+' stays '+' and is not turned into a space.
        /// </summary>
        private static Dictionary<string, string> Query(string q)
        {
            var d = new Dictionary<string, string>();
            foreach (var kv in q.Split('&'))
            {
                int i = kv.IndexOf('=');
                if (i > 0) d[Uri.UnescapeDataString(kv.Substring(0, i))] = Uri.UnescapeDataString(kv.Substring(i + 1));
            }
            return d;
        }
    }
}
