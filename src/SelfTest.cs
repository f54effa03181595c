/*
 * Runs a headless self-check of the launcher's storage, login, download, update, membership and
 * live-streaming features. Run creates the target folder and calls each test group in a fixed
 * order. Each group appends PASS lines to a shared report, and Run writes that report to
 * test-results.txt, returning 0 when every group passes and 1 otherwise. Check and Expect turn a
 * false condition, or a call that fails to throw AuthException, into an exception starting with
 * "FAILED:", so the first broken assertion ends the run. The server-backed groups each start a
 * fresh FakeSupabase in a using block, and FreePort, Big and MakeZip supply loopback ports,
 * repeatable payloads and in-memory zip packages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ObvoRia {
    // Headless checks; results are written to test-results.txt in the given folder.
    public static class SelfTest {
        /// <summary>
        /// A token that never cancels. It is passed to the publish and download calls whose
        /// cancellation is not under test; the cancel scenario builds its own
        /// CancellationTokenSource instead.
        /// </summary>
        static readonly System.Threading.CancellationToken CT = System.Threading.CancellationToken.None;

        /// <summary>
        /// Every assertion goes through here. A false condition becomes a plain Exception whose
        /// message is "FAILED: " plus the label, which unwinds out of the current group into Run's
        /// catch. Many labels append the values actually seen (codes, counts, Range headers) so the
        /// results file explains the failure on its own.
        /// </summary>
        static void Check(bool ok, string what) {
            if (!ok) throw new Exception("FAILED: " + what);
        }

        /// <summary>
        /// The groups run in the listed order and share one report list. The first exception stops
        /// the run, so later groups do not execute after an earlier break. Example: if ConfigTests
        /// throws, the file holds the store and migration PASS lines followed by the exception
        /// text, and Run returns 1.
        /// </summary>
        public static int Run(string dir) {
            // Creating a folder that already exists does nothing. Every group writes its files or
            // subfolders beneath this path.
            Directory.CreateDirectory(dir);
            var report = new List<string>();
            try {
                StoreTests(dir, report);
                MigrationTests(dir, report);
                ConfigTests(report);
                SessionTests(dir, report);
                PermissionTests(report);
                AuthFlowTests(dir, report);
                DownloadTests(dir, report);
                MembershipTests(dir, report);
                LauncherUpdateTests(dir, report);
                LiveAndAdminTests(dir, report);
            } catch (Exception ex) {
                // This catches any exception, not only failed checks, so an unexpected crash
                // inside a service is also recorded. ToString keeps the type, the message and the
                // stack trace, which locates the failing line from the results file alone.
                report.Add(ex.ToString());
                File.WriteAllText(Path.Combine(dir, "test-results.txt"),
                    string.Join(Environment.NewLine, report), Encoding.UTF8);
                return 1;
            }
            // The success path writes the same layout: lines joined with the platform newline and
            // encoded as UTF-8, so the Thai labels survive.
            File.WriteAllText(Path.Combine(dir, "test-results.txt"),
                string.Join(Environment.NewLine, report), Encoding.UTF8);
            return 0;
        }

        /// <summary>
        /// Covers local catalog persistence and JSON import validation through Storage. Import
        /// failures are expected as InvalidDataException, not AuthException, which is why these
        /// checks use their own try/catch instead of Expect.
        /// </summary>
        static void StoreTests(string dir, List<string> report) {
            string file = Path.Combine(dir, "state.json");
            // Both the state file and its .bak are removed first. Otherwise the later backup check
            // could pass on a file left by an earlier run instead of one made by the second Save.
            foreach (var f in new[] { file, file + ".bak" })
                if (File.Exists(f)) File.Delete(f);

            var data = new StoreData();
            data.Games.Add(new Game { Title = "ทดสอบภาษาไทย", Category = "ทดสอบ", Price = 129.50M, Favorite = true });
            data.Cart.Add(data.Games[0].Id);
            // The first save happens with no prior file on disk. The reload must bring back Thai
            // text, the exact decimal price 129.50, the favorite flag and the single cart entry
            // that references the game's generated Id.
            Storage.Save(file, data);
            var loaded = Storage.Load(file);
            Check(loaded.Games.Count == 1 && loaded.Games[0].Title == "ทดสอบภาษาไทย"
                  && loaded.Games[0].Price == 129.50M && loaded.Games[0].Favorite && loaded.Cart.Count == 1,
                  "Persistence");
            report.Add("PASS: Thai text, price, favorites and cart survive save/load");

            // A second Save over an existing file is expected to leave a .bak beside it. The
            // reloaded PlayerName shows the replacement actually landed.
            loaded.PlayerName = "ทดสอบ";
            Storage.Save(file, loaded);
            Check(File.Exists(file + ".bak") && Storage.Load(file).PlayerName == "ทดสอบ", "Backup");
            report.Add("PASS: atomic replacement and prior state backup");

            string json = Path.Combine(dir, "import.json");
            // Two entries: one with a relative cover file name, one with a zero price. The check
            // expects two games with distinct Ids and a rooted Cover path, so relative media names
            // are resolved during import.
            File.WriteAllText(json, "[{\"Title\":\"Test\",\"Price\":10,\"Cover\":\"cover.png\"},{\"Title\":\"Test2\",\"Price\":0}]", Encoding.UTF8);
            var list = Storage.Import(json);
            Check(list.Count == 2 && Path.IsPathRooted(list[0].Cover) && list[0].Id != list[1].Id, "Import");
            report.Add("PASS: JSON import, unique IDs, relative media resolution");

            // A price of -1 must make Import throw InvalidDataException. If it returns normally,
            // rejected stays false and Check stops the run.
            File.WriteAllText(json, "[{\"Title\":\"Invalid\",\"Price\":-1}]");
            bool rejected = false;
            try { Storage.Import(json); } catch (InvalidDataException) { rejected = true; }
            Check(rejected, "Validation negative price");
            report.Add("PASS: negative price rejected");

            // A title of a single space counts as empty and must be rejected the same way as the
            // negative price.
            File.WriteAllText(json, "[{\"Title\":\" \"}]");
            rejected = false;
            try { Storage.Import(json); } catch (InvalidDataException) { rejected = true; }
            Check(rejected, "Validation empty title");
            report.Add("PASS: empty title rejected");
        }

        /// <summary>
        /// Migration from the older schema, run in its own subfolder that is wiped first so the
        /// backup count starts at zero. The same file is then reused for the per-account cart and
        /// favorite checks, because the migrated object already holds one known game.
        /// </summary>
        static void MigrationTests(string dir, List<string> report) {
            string work = Path.Combine(dir, "migration");
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Directory.CreateDirectory(work);
            string file = Path.Combine(work, "store.json");

            // A v1 file as the previous release wrote it: games carry no account, no schema field.
            string v1 = "{\"Games\":[{\"Id\":\"ptvfood-v1-0-2\",\"Title\":\"Grilled Squid\",\"Category\":\"ทำอาหาร\","
                + "\"Price\":0,\"Description\":\"รุ่น ObvoRia\",\"Cover\":\"Data/Media/grilled-squid-cover.png\","
                + "\"Banner\":\"Data/Media/grilled-squid-banner.png\",\"Executable\":\"Games/GrilledSquid-ObvoRia/GrilledSquid.exe\","
                + "\"Favorite\":true,\"LastPlayed\":\"\"}],\"Cart\":[\"ptvfood-v1-0-2\"],\"PlayerName\":\"ผู้ใช้ ObvoRia\",\"Avatar\":\"\"}";
            // Written without a byte-order mark so the file bytes are exactly the string's UTF-8.
            // The backup comparison below can then demand an identical copy.
            File.WriteAllText(file, v1, new UTF8Encoding(false));

            // Loading is what triggers the migration. The check below expects a single
            // store.v1-backup-*.json beside the file, so the old content is copied before the
            // rewrite.
            var migrated = Storage.Load(file);
            var backups = Directory.GetFiles(work, "store.v1-backup-*.json");
            Check(backups.Length == 1 && File.ReadAllText(backups[0], Encoding.UTF8) == v1,
                  "v1 backup is an exact copy");
            // The rewritten file is parsed as a generic dictionary rather than through StoreData.
            // This way the presence or absence of raw keys can be inspected directly.
            var reread = Storage.Json.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
            // Convert.ToInt32 is used because the deserializer may produce any numeric type for
            // the number. Schema 2 must also carry an Accounts key.
            Check(reread != null && Convert.ToInt32(reread["SchemaVersion"]) == 2
                  && reread.ContainsKey("Accounts"), "file rewritten as schema 2");
            // The loaded object may carry migration bookkeeping in memory, but those two keys must
            // not reach the saved JSON.
            Check(!reread.ContainsKey("MigratedFrom") && !reread.ContainsKey("MigrationBackup"),
                  "internal migration fields not persisted");
            Check(migrated.Games.Count == 1 && migrated.Games[0].Id == "ptvfood-v1-0-2"
                  && migrated.Games[0].Executable == "Games/GrilledSquid-ObvoRia/GrilledSquid.exe"
                  && migrated.Games[0].Favorite && migrated.Cart.Count == 1,
                  "games, local favorite and local cart preserved");
            report.Add("PASS: schema 1 -> 2 migration keeps games/cart/favorites and writes exact v1 backup first");

            // Re-save and re-load the migrated file: no second backup, still one game.
            Storage.Load(file);
            // The previous line reloads the migrated file once; this line loads and saves it
            // again. Neither step may add a second backup, so the glob count must still be 1.
            Storage.Save(file, Storage.Load(file));
            Check(Directory.GetFiles(work, "store.v1-backup-*.json").Length == 1, "no duplicate backup after migration");
            report.Add("PASS: migrated file reloads without creating more backups");

            // A file from a NEWER schema must never be read as if it were safe to rewrite.
            string newer = Path.Combine(work, "newer.json");
            // A schema number higher than this build knows. Load must throw InvalidDataException
            // and leave the text byte-for-byte unchanged, which the string comparison checks.
            string precious = "{\"SchemaVersion\":99,\"Games\":[],\"Cart\":[]}";
            File.WriteAllText(newer, precious);
            bool refused = false;
            try { Storage.Load(newer); } catch (InvalidDataException) { refused = true; }
            Check(refused && File.ReadAllText(newer) == precious, "newer schema refused and untouched");
            report.Add("PASS: data from a newer schema is refused and left untouched");

            // Per-account carts and favorites: isolated from each other and from guest (no login).
            var game = migrated.Games[0];
            // The empty string stands for the guest with no login, and other keys are account ids.
            // Adding to user-a's cart must not show up in user-b's cart or the guest's. The guest
            // count of 1 is the entry carried over from the v1 cart.
            migrated.CartFor("user-a").Add(game.Id);
            migrated.SetFavorite(game, "user-b", true);
            // The v1 favorite belonged to the guest. Turning it off for "" while user-b turns it
            // on shows that the two flags are stored separately.
            migrated.SetFavorite(game, "", false);
            Check(migrated.CartFor("user-a").Count == 1 && migrated.CartFor("user-b").Count == 0
                  && migrated.CartFor("").Count == 1, "per-account cart isolation");
            Check(migrated.IsFavorite(game, "user-b") && !migrated.IsFavorite(game, "user-a")
                  && !migrated.IsFavorite(game, ""), "per-account favorites isolation");
            // The per-account state must survive a Save and Load round trip, not just live in
            // memory.
            Storage.Save(file, migrated);
            var after = Storage.Load(file);
            Check(after.CartFor("user-a").Contains(game.Id) && after.IsFavorite(after.Games[0], "user-b"),
                  "per-account state persisted");
            // Removing the game must clear the top-level cart, every account's cart and every
            // account's favorites. Account("user-b") is read after the removal to confirm its
            // Favorites list is empty.
            after.RemoveGame(after.Games[0]);
            Check(after.Cart.Count == 0 && after.CartFor("user-a").Count == 0
                  && after.Account("user-b").Favorites.Count == 0,
                  "removing a game clears every cart/favorite");
            report.Add("PASS: per-account carts/favorites are isolated, persisted, and cleaned when a game is removed");
        }

        /// <summary>
        /// Validate returns null for an acceptable URL and key pair, and a message string
        /// otherwise. FromValues builds a config whose SupabaseUrl is normalized, with the trailing
        /// slash dropped.
        /// </summary>
        static void ConfigTests(List<string> report) {
            Check(OnlineConfig.Validate("https://abcd1234.supabase.co", "sb_publishable_abc123") == null,
                  "publishable key accepted");
            Check(OnlineConfig.FromValues("https://abcd1234.supabase.co/", "sb_publishable_abc", null).SupabaseUrl
                  == "https://abcd1234.supabase.co", "trailing slash normalized");
            Check(OnlineConfig.Validate("http://abcd1234.supabase.co", "sb_publishable_abc") != null, "plain http rejected");
            Check(OnlineConfig.Validate("http://127.0.0.1:5000", "sb_publishable_abc") == null, "loopback http allowed for tests");
            Check(OnlineConfig.Validate("https://abcd1234.supabase.co/auth/v1", "sb_publishable_abc") != null,
                  "path rejected");
            // A key with the sb_secret_ prefix must be refused, as must any URL carrying a path
            // such as /auth/v1.
            Check(OnlineConfig.Validate("https://abcd1234.supabase.co", "sb_secret_abc") != null, "secret key rejected");

            // Builds a token shaped like a JWT: a fixed header, a base64url body (the '+' and '/'
            // characters swapped and '=' padding stripped) and a dummy signature. For example, a
            // body encoding to "YWI=" becomes "YWI". Only the body's role claim matters to these
            // checks; the signature is never verified here.
            string jwt(string body) {
                string enc = Convert.ToBase64String(Encoding.UTF8.GetBytes(body))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                return "eyJhbGciOiJIUzI1NiJ9." + enc + ".sig";
            }
            // A service_role token must be refused while an anon token is accepted, so Validate
            // reads the role from the token body.
            Check(OnlineConfig.Validate("https://abcd1234.supabase.co",
                  jwt("{\"role\":\"service_role\",\"iss\":\"supabase\"}")) != null, "service_role JWT rejected");
            Check(OnlineConfig.Validate("https://abcd1234.supabase.co",
                  jwt("{\"role\":\"anon\"}")) == null, "legacy anon JWT accepted");
            Check(OnlineConfig.Validate("https://YOUR-PROJECT.supabase.co", "YOUR_PUBLISHABLE_KEY") != null,
                  "example placeholder rejected");

            // A random file name under the temp folder guarantees the file does not exist. Loading
            // it must give a config that is neither present nor usable, instead of throwing.
            string missing = Path.Combine(Path.GetTempPath(), "obvoria-missing-" + Guid.NewGuid().ToString("N") + ".json");
            var cfg = OnlineConfig.Load(missing);
            Check(!cfg.Exists && !cfg.Usable, "missing config = not configured");
            report.Add("PASS: online config validation (https only, no secret/service_role keys, placeholders and paths rejected)");
        }

        /// <summary>
        /// Exercises SessionStore on its own: the save format, binding to one project URL, and
        /// discarding a damaged file. Clear runs first so a leftover file from an earlier run
        /// cannot satisfy the checks.
        /// </summary>
        static void SessionTests(string dir, List<string> report) {
            string file = Path.Combine(dir, "session-test.dat");
            var store = new SessionStore(file);
            store.Clear();

            var session = new AuthSession {
                UserId = "u1", Email = "a@b.co", AccessToken = "at", RefreshToken = "rt",
                ExpiresAt = 123, DisplayName = "ทดสอบ", AccountNo = "20000001", Role = "admin",
                ProjectUrl = "https://x.supabase.co"
            };
            // The session carries the admin role and a Thai display name so the round trip also
            // covers role and Unicode text.
            store.Save(session);
            // Written protected: a second process can read it back for the SAME project...
            byte[] disk = File.ReadAllBytes(file);
            string asText = Encoding.UTF8.GetString(disk);
            // The raw bytes are read as UTF-8 text. The check passes unless both the token value
            // "rt" and the quoted RefreshToken property name appear, which JSON written in the
            // clear would show.
            Check(!asText.Contains("rt") || !asText.Contains("\"RefreshToken\""), "session file is not plain JSON");
            // Load takes the project URL and must return the session only when it matches the
            // ProjectUrl saved with it.
            var loaded = store.Load("https://x.supabase.co");
            Check(loaded != null && loaded.RefreshToken == "rt" && loaded.DisplayName == "ทดสอบ"
                  && loaded.IsAdminRole(), "DPAPI round trip");
            // ...and is ignored for any other project (no silent switch).
            Check(store.Load("https://other.supabase.co") == null, "session from another project ignored");
            // Tampering is detected and the file discarded.
            disk[disk.Length / 2] ^= 0x5A;
            // One byte in the middle was XOR-flipped with 0x5A before this write. The next Load
            // must return null and also delete the file, so a damaged session is not retried on
            // every start.
            File.WriteAllBytes(file, disk);
            Check(store.Load("https://x.supabase.co") == null && !File.Exists(file), "tampered session discarded");
            report.Add("PASS: remembered session is DPAPI-encrypted, project-bound, and discarded when tampered");
        }

        /// <summary>
        /// UserContext is built three ways: LocalOnly when no server is configured, Online with a
        /// verified session, and Offline with the last remembered session or null for a guest.
        /// CanManageCatalog depends on the role, except in local-only mode, where it is always
        /// granted.
        /// </summary>
        static void PermissionTests(List<string> report) {
            var admin = new AuthSession { UserId = "a", Role = "admin" };
            var user = new AuthSession { UserId = "u", Role = "user" };
            Check(UserContext.LocalOnly().CanManageCatalog, "local-only (no server configured) keeps catalog management");
            Check(UserContext.Online(admin).CanManageCatalog && !UserContext.Online(user).CanManageCatalog,
                  "online admin vs user");
            Check(UserContext.Offline(admin).CanManageCatalog && !UserContext.Offline(user).CanManageCatalog
                  && !UserContext.Offline(null).CanManageCatalog, "offline uses last verified role; guest read-only");
            // StateKey selects the per-account cart and favorites used in the migration checks. It
            // is "" for the guest and the UserId when signed in.
            Check(UserContext.Offline(null).StateKey == "" && UserContext.Online(user).StateKey == "u", "state keys");
            report.Add("PASS: catalog permissions (admin/user/offline guest/local-only)");
        }

        /// <summary>
        /// Full account lifecycle against a FakeSupabase on a loopback port: sign-up with and
        /// without email confirmation, sign-in, refresh, role change, profile update, password
        /// reset, sign-out, diagnostics and request headers. The two cases after the using block
        /// need no fake: one uses an unreachable port and the other has no config.
        /// </summary>
        static void AuthFlowTests(string dir, List<string> report) {
            using (var sb = new FakeSupabase()) {
                // The third argument is the download URL. It is null here because only auth and
                // profile calls are exercised.
                var cfg = OnlineConfig.FromValues(sb.Url, "sb_publishable_testkey", null);
                Check(cfg.Usable, "fake config usable: " + cfg.Problem);
                var store = new SessionStore(Path.Combine(dir, "session-flow.dat"));
                store.Clear();
                // LoginService saves sessions through the store only when remember is true. The
                // store.Load checks below therefore track what each call left on disk.
                var svc = new LoginService(cfg, store);

                // --- sign up: email confirmation code, then profile + 8-digit account no ---
                sb.ConfirmRequired = true;
                // With ConfirmRequired set, sign-up must return no session and flag
                // NeedsConfirmation. The mixed-case email is stored in lower case, which is why
                // the lower-case address works afterwards.
                var su = svc.SignUp("New.Player@Example.com", "password123", "นักเล่นใหม่", remember: true);
                Check(su.NeedsConfirmation && su.Session == null, "sign-up waits for email confirmation");
                // Error codes come back on AuthException.Code and user-facing Thai text on
                // Message. Expect captures the exception so both can be checked.
                var refused = Expect(() => svc.SignIn("new.player@example.com", "password123", remember: true));
                Check(refused.Code == "email_not_confirmed" && refused.Message.Contains("ยืนยัน"),
                      "unconfirmed sign-in message");
                var wrongCode = Expect(() => svc.ConfirmSignUp("new.player@example.com", "000000", remember: true));
                Check(wrongCode.Code == "otp_expired", "wrong code rejected");
                // OtpFor reads the code the fake issued for that address, standing in for the
                // emailed code. Confirming must return a full profile: the name given at sign-up,
                // an 8-character account number and role "user".
                AuthSession s = svc.ConfirmSignUp("new.player@example.com",
                                                  sb.OtpFor("new.player@example.com"), remember: true);
                Check(s.DisplayName == "นักเล่นใหม่" && s.AccountNo.Length == 8 && s.Role == "user"
                      && store.Load(cfg.SupabaseUrl) != null, "confirmed sign-up returns profile and remembers");
                report.Add("PASS: sign-up with email confirmation code -> profile (display name, 8-digit account no, role user)");

                // --- sign in with wrong/right password ---
                var bad = Expect(() => svc.SignIn("new.player@example.com", "wrong-password", remember: true));
                Check(bad.Code == "invalid_credentials" && bad.Message == "อีเมลหรือรหัสผ่านไม่ถูกต้อง",
                      "invalid credentials mapped to Thai");
                // Spaces and capitals in the address must be trimmed and lower-cased in the
                // returned session. remember: false must also delete the session remembered by the
                // confirmation above.
                s = svc.SignIn("  NEW.player@example.com ", "password123", remember: false);
                Check(s.Email == "new.player@example.com" && store.Load(cfg.SupabaseUrl) == null,
                      "sign-in without remember clears saved session");
                report.Add("PASS: sign-in, wrong password message, and 'remember me' off removes saved session");

                // --- resume + rotation + token reuse rejected ---
                s = svc.SignIn("new.player@example.com", "password123", remember: true);
                // The first refresh token is kept so the rotation can be compared. Resume on the
                // remembered session must return new access and refresh tokens.
                string firstRefresh = s.RefreshToken;
                AuthSession resumed = svc.Resume(svc.Remembered(), save: true);
                Check(resumed.RefreshToken != firstRefresh && resumed.AccessToken != s.AccessToken,
                      "refresh rotates tokens");
                // s still holds the refresh token that Resume just spent. Reusing it must fail
                // with SessionInvalid, so a copied old session cannot be revived.
                AuthException stale = Expect(() => svc.Resume(s, save: true));
                Check(stale.SessionInvalid, "old refresh token rejected as invalid session");
                report.Add("PASS: remembered session resumes with refresh token; reused token is rejected");

                // --- role comes from the server (admin role seeded on next sign-in) ---
                sb.SetRole("new.player@example.com", "admin");
                // The role is changed only on the fake server. The next Resume must pick it up,
                // showing that the role is re-read from the server profile on refresh rather than
                // kept from the earlier session.
                resumed = svc.Resume(svc.Remembered(), save: true);
                Check(resumed.IsAdminRole() && UserContext.Online(resumed).CanManageCatalog,
                      "admin role comes from server profile");
                // UpdateDisplayName is expected to change the passed session object, the server's
                // profile and the remembered copy. All three are read back in the check.
                svc.UpdateDisplayName(resumed, "ฟ็อกซ์แอดมิน");
                Check(resumed.DisplayName == "ฟ็อกซ์แอดมิน"
                      && sb.DisplayNameOf("new.player@example.com") == "ฟ็อกซ์แอดมิน"
                      && svc.Remembered().DisplayName == "ฟ็อกซ์แอดมิน",
                      "display name saved on server and in remembered session");
                // Pushing ExpiresAt 10 seconds into the past makes the access token stale. The
                // next update must refresh first, which leaves ExpiresAt in the future, and still
                // store the new name.
                resumed.ExpiresAt = Net.UnixNow() - 10;
                svc.UpdateDisplayName(resumed, "Fox Admin");
                Check(resumed.ExpiresAt > Net.UnixNow() && sb.DisplayNameOf("new.player@example.com") == "Fox Admin",
                      "expired access token refreshed before profile update");
                report.Add("PASS: admin role read from server; display name update (with automatic token refresh)");

                // --- forgot password by email code ---
                svc.SendPasswordReset("new.player@example.com");
                // Reset uses the same emailed-code pattern as sign-up. A wrong code gives
                // otp_expired, the fake's real code sets the new password, and the old password
                // then fails with invalid_credentials.
                var badCode = Expect(() => svc.ResetPassword("new.player@example.com", "111111", "newpass456", remember: true));
                Check(badCode.Code == "otp_expired", "wrong recovery code rejected");
                svc.ResetPassword("new.player@example.com", sb.OtpFor("new.player@example.com"),
                                  "newpass456", remember: true);
                var oldPw = Expect(() => svc.SignIn("new.player@example.com", "password123", remember: true));
                Check(oldPw.Code == "invalid_credentials", "old password no longer works");
                s = svc.SignIn("new.player@example.com", "newpass456", remember: true);
                report.Add("PASS: forgot password with emailed code sets a new password");

                // --- sign out ---
                svc.SignOut(s);
                // Sign-out must both delete the local file and send the access token to the
                // server's logout; the fake records it in LoggedOut.
                Check(store.Load(cfg.SupabaseUrl) == null && sb.LoggedOut.Contains(s.AccessToken),
                      "sign-out clears local session and revokes on server");
                report.Add("PASS: sign-out clears remembered session and calls server logout");

                // --- sign up without confirmation (Supabase "Confirm email" off) ---
                sb.ConfirmRequired = false;
                // With confirmation off, sign-up returns a live session immediately. An empty
                // display name falls back to the part of the email before '@'.
                var su2 = svc.SignUp("instant@example.com", "password123", "", remember: true);
                Check(su2.Session != null && su2.Session.DisplayName == "instant",
                      "sign-up without confirmation signs in; name falls back to email");
                var dup = Expect(() => svc.SignUp("instant@example.com", "password123", "x", remember: true));
                Check(dup.Code == "user_already_exists", "duplicate email");
                report.Add("PASS: sign-up when email confirmation is off; duplicate email message");

                // --- diagnose: passes without login; reports the email confirmation setting and missing download tables ---
                var report2 = svc.Diagnose();
                // Diagnose runs without any session and returns exactly four lines. The checks
                // treat index 1 as the email-confirmation setting, which is reported not as PASS
                // but as its current value, and index 3 as the download tables.
                Check(report2.Count == 4 && report2[0].StartsWith("PASS") && report2[2].StartsWith("PASS")
                      && report2[3].StartsWith("PASS") && report2[1].Contains("ยืนยันอีเมล = ปิด"),
                      "diagnose without login: " + string.Join(" | ", report2));
                // Each fake flag is switched on just for one call and switched off right away, so
                // later checks see a healthy server again. ProfilesMissing below follows the same
                // pattern.
                sb.DownloadsMissing = true;
                report2 = svc.Diagnose();
                sb.DownloadsMissing = false;
                Check(report2.Count == 4 && report2[3].Contains("supabase-downloads.sql"),
                      "diagnose reports missing download tables: " + string.Join(" | ", report2));
                report.Add("PASS: --check-online diagnose (auth settings, profiles + download tables protected) without signing in");

                // --- missing profiles table gives an actionable message ---
                sb.ProfilesMissing = true;
                // Unlike missing download tables, a missing profiles table makes Diagnose throw
                // rather than report a line, and sign-in fails with the same code. The message
                // must name the setup SQL file.
                Check(Expect(() => svc.Diagnose()).Code == "profile_missing", "diagnose reports missing profiles table");
                var so = Expect(() => svc.SignIn("instant@example.com", "password123", remember: true));
                Check(so.Code == "profile_missing" && so.Message.Contains("supabase-setup.sql"),
                      "missing profiles table explained");
                sb.ProfilesMissing = false;
                report.Add("PASS: missing profiles table gives setup instruction");

                // --- request format sanity ---
                Check(sb.Requests.Count > 0 && sb.Requests.All(r => r.ApiKey == "sb_publishable_testkey"),
                      "apikey header on every request");
                // These checks scan every request the fake has logged so far. The publishable key
                // must travel only in the apikey header, never as a Bearer token.
                Check(sb.Requests.All(r => !r.Authorization.Contains("sb_publishable")),
                      "publishable key never sent as Bearer");
                Check(sb.Requests.Where(r => r.Path.StartsWith("/auth/")).All(r => r.ApiVersion == "2024-01-01"),
                      "auth API version header");
                // REST calls other than the diagnose probe must carry the user's access token. The
                // fake's issued access tokens begin with "at-", as the earlier rotation checks
                // handled.
                Check(sb.Requests.Where(r => r.Path.StartsWith("/rest/")
                        && !r.Path.Contains("select=id&limit=1")).All(r => r.Authorization.StartsWith("Bearer at-")),
                      "profile calls use the user's access token");
                // The diagnose probe is the only REST request that contains "select=id&limit=1".
                // It must be sent with an empty Authorization header, meaning no user token.
                Check(sb.Requests.Where(r => r.Path.Contains("select=id&limit=1")).All(r => r.Authorization == ""),
                      "diagnose probe is anonymous");
                report.Add("PASS: request headers (apikey only; user JWT as Bearer; X-Supabase-Api-Version on auth)");
            }

            // --- unreachable server: network error, local login still possible (no auto-logout) ---
            int deadPort = FreePort();
            // deadPort was free a moment ago and nothing listens on it, so the connection fails.
            // Plain http is accepted because the address is loopback.
            var offline = new LoginService(
                OnlineConfig.FromValues("http://127.0.0.1:" + deadPort, "sb_publishable_x", null),
                new SessionStore(Path.Combine(dir, "session-offline.dat")));
            var net = Expect(() => offline.SignIn("a@example.com", "password123", remember: false));
            // A network failure must be reported as IsNetwork and not as SessionInvalid. Callers
            // can then keep the remembered session and stay in offline mode instead of signing the
            // user out.
            Check(net.IsNetwork && !net.SessionInvalid, "network failure detected");
            report.Add("PASS: unreachable server reported as network error (offline mode stays available)");

            // --- no config: offline only ---
            var none = new LoginService(OnlineConfig.Load(Path.Combine(dir, "no-config.json")),
                new SessionStore(Path.Combine(dir, "session-none.dat")));
            // Loading a config file that is not there leaves the service offline. Remembered
            // returns null and SignIn explains itself with the not_configured code.
            Check(!none.Online && none.Remembered() == null, "no config = no online login");
            Check(Expect(() => none.SignIn("a@example.com", "password123", false)).Code == "not_configured",
                  "sign-in without config explained");
            // Both helpers return null when the input is acceptable and a message otherwise. The
            // cases show that a malformed email, a short password and a mismatched confirmation
            // are all refused before any network call.
            Check(LoginService.CheckEmail("bad") != null && LoginService.CheckEmail("ok@example.com") == null
                  && LoginService.CheckNewPassword("short", "short") != null
                  && LoginService.CheckNewPassword("longenough", "different") != null
                  && LoginService.CheckNewPassword("longenough", "longenough") == null,
                  "client-side validation");
            report.Add("PASS: no-config behaviour and client-side input validation");
        }

        // Pseudo-random bytes: incompressible, so the zip ends up roughly this many bytes.
        static byte[] Big(int n, int seed) {
            var b = new byte[n];
            // A fixed seed gives the same bytes on every run, so sizes, part counts and resume
            // offsets repeat between runs.
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>
        /// Builds a zip in memory from name/bytes pairs. Names are stored exactly as given, which
        /// lets the zip-slip case add an entry whose name contains "../".
        /// </summary>
        static byte[] MakeZip(Dictionary<string, byte[]> files) {
            using (var ms = new MemoryStream()) {
                // leaveOpen keeps the MemoryStream alive after the archive is disposed. The
                // archive writes its central directory only on dispose, so ToArray must run after
                // this inner using block closes.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
                    foreach (var f in files) {
                        var entry = zip.CreateEntry(f.Key);
                        using (var s = entry.Open()) s.Write(f.Value, 0, f.Value.Length);
                    }
                }
                return ms.ToArray();
            }
        }

        // Upload a game folder, list it, download and install it, update it and verify the previous
        // version is set aside. Everything goes through the local fake Supabase (Storage included).
        static void DownloadTests(string dir, List<string> report) {
            // DownloadService is rooted at this folder, so the Games and Downloads folders it
            // manages are created here and wiped on each run.
            string work = Path.Combine(dir, "downloads");
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Directory.CreateDirectory(work);
            using (var sb = new FakeSupabase()) {
                // Passing the fake's own URL as the download URL makes the same fake serve the
                // download endpoints as well as auth and REST.
                var cfg = OnlineConfig.FromValues(sb.Url, "sb_publishable_testkey", sb.Url);
                Check(cfg.Usable && cfg.DownloadsUsable, "download config usable: " + cfg.DownloadProblem);

                var store = new SessionStore(Path.Combine(work, "session.dat"));
                store.Clear();
                var svc = new LoginService(cfg, store);
                AuthSession admin = svc.SignUp("admin@example.com", "password123", "Admin", false).Session;
                sb.SetRole("admin@example.com", "admin");
                AuthSession player = svc.SignUp("player@example.com", "password123", "Player", false).Session;
                // A 64 KiB part size forces a multipart upload for a package of about 200 KB.
                // Retries is set to 2 for this service.
                var ds = new DownloadService(svc, work) { PartSize = 64 * 1024, Retries = 2 };

                Check(ds.Available && ds.Problem == null, "download service available");
                Check(ds.Health().Contains("obvoria-download"), "worker health");

                // A game folder with Thai file names, a subfolder holding its payload, and an exe.
                string src = Path.Combine(work, "src", "MyGame");
                Directory.CreateDirectory(Path.Combine(src, "MyGame_Data"));
                string exeFile = Path.Combine(src, "MyGame.exe");
                // The exe gets 5,000 bytes and level.bin 204,800 bytes of random data, so the zip
                // stays close to the raw total because random bytes do not compress.
                File.WriteAllBytes(exeFile, Big(5000, 1));
                File.WriteAllBytes(Path.Combine(src, "MyGame_Data", "level.bin"), Big(200 * 1024, 2));
                File.WriteAllText(Path.Combine(src, "readme ไทย.txt"), "สวัสดี", new UTF8Encoding(false));

                var phases = new List<TransferProgress>();
                // The game folder is the one containing exeFile, and the exe path is recorded
                // relative to it. The progress callback collects every phase report so the upload
                // phase can be found afterwards.
                ReleaseInfo rel = ds.Publish(admin, "mygame", "เกมของฉัน", 0M, "1.0.0", exeFile, "first",
                    p => phases.Add(p), CT);
                // Worked example: about 210,000 bytes of zip divided into 65,536-byte parts needs
                // 4 parts (3.2 rounded up). Hence PartsReceived of at least 4, one completion and
                // no abort.
                Check(sb.Completes == 1 && sb.PartsReceived >= 4 && sb.Aborts == 0,
                      "multipart upload in parts: " + sb.PartsReceived);
                Check(sb.Objects.ContainsKey(rel.ObjectKey) && FakeSupabase.Sha(sb.Objects[rel.ObjectKey]) == rel.Sha256
                      && sb.Objects[rel.ObjectKey].Length == rel.SizeBytes, "uploaded object matches size and sha256");
                // The object key follows games/<id>/<version>/<id>-<version>.zip. Exactly one
                // release of this game is marked current.
                Check(rel.ObjectKey == "games/mygame/1.0.0/mygame-1.0.0.zip" && rel.ExePath == "MyGame.exe"
                      && sb.Releases.Count(x => x.GameId == "mygame" && x.Current) == 1, "object key, exe path, current release");
                // The temporary zip is built under Downloads/publish and must be gone once the
                // upload finishes.
                Check(phases.Any(x => x.Phase == "กำลังอัปโหลด") && !File.Exists(Path.Combine(work, "Downloads", "publish",
                        "mygame-1.0.0.zip")), "upload progress and temp zip removed");
                report.Add("PASS: admin publish zips the game folder, uploads in parts, matches size/sha256 and records the release");

                // A player session must be refused with not_admin, and the fake must still hold
                // only the first release, so nothing was recorded.
                var rejected = Expect(() => ds.Publish(player, "mygame", "x", 0M, "1.0.1", exeFile, "", null, CT));
                Check(rejected.Code == "not_admin" && sb.Releases.Count(x => x.GameId == "mygame") == 1,
                      "non-admin publish rejected: " + rejected.Code);
                // A game id with a space, a version with a space and a file that is not an .exe
                // are all refused locally as bad_input.
                Check(Expect(() => ds.Publish(admin, "My Game", "x", 0M, "1.0", exeFile, "", null, CT)).Code == "bad_input",
                      "bad game id");
                Check(Expect(() => ds.Publish(admin, "mygame", "x", 0M, "1 0", exeFile, "", null, CT)).Code == "bad_input",
                      "bad version");
                Check(Expect(() => ds.Publish(admin, "mygame", "x", 0M, "1.0", Path.Combine(src, "readme ไทย.txt"), "", null, CT))
                      .Code == "bad_input", "not an exe");
                report.Add("PASS: non-admin publish and invalid game id/version/file rejected");

                // Discovery + download + install (Thai-safe paths).
                var list = ds.Releases(player);
                Check(list.Count == 1 && list[0].GameId == "mygame" && list[0].Version == "1.0.0"
                      && list[0].Title == "เกมของฉัน" && list[0].SizeBytes == rel.SizeBytes && list[0].Sha256 == rel.Sha256,
                      "release list");
                // DownloadAndInstall takes the session, the already installed Game (null when
                // none), the release, a progress callback and a token. It returns the exe path
                // relative to the root with '/' separators.
                string installed = ds.DownloadAndInstall(player, null, list[0], null, CT);
                Check(installed == "Games/mygame/MyGame.exe"
                      && File.Exists(Path.Combine(work, "Games", "mygame", "MyGame.exe"))
                      && File.ReadAllText(Path.Combine(work, "Games", "mygame", "readme ไทย.txt"), Encoding.UTF8) == "สวัสดี",
                      "installed files: " + installed);
                // A Game built from the returned path is what later install and marker calls use
                // to find the install folder.
                var installedGame = new Game { Id = "mygame", Title = "เกมของฉัน", Executable = installed };
                var marker = GameInstaller.ReadMarker(work, installedGame);
                Check(marker != null && marker.Version == "1.0.0" && marker.Sha256 == rel.Sha256, "install marker");
                // EnumerateFiles looks only at the top of Downloads, so this checks that the
                // downloaded zip and any .part file are gone. Subfolders such as publish are not
                // counted.
                Check(!Directory.EnumerateFiles(Path.Combine(work, "Downloads")).Any(), "download files cleaned up");
                report.Add("PASS: signed-in player downloads, verifies and installs a free game (Thai file names kept)");

                // Update: a second version replaces the folder, the old one is kept aside.
                File.WriteAllBytes(Path.Combine(src, "MyGame_Data", "level.bin"), Big(150 * 1024, 3));
                // The second build changes level.bin and adds new.txt, so the update can be told
                // apart from the first install.
                File.WriteAllText(Path.Combine(src, "new.txt"), "v2");
                ds.Publish(admin, "mygame", "เกมของฉัน", 0M, "1.1.0", exeFile, "update", null, CT);
                // old-only.txt is dropped into the installed folder after publishing. Finding it
                // later only in mygame.previous proves the old folder was moved aside rather than
                // merged with the new files.
                File.WriteAllText(Path.Combine(work, "Games", "mygame", "old-only.txt"), "old");
                list = ds.Releases(player);
                Check(list.Count == 1 && list[0].Version == "1.1.0", "new current version");
                ds.DownloadAndInstall(player, installedGame, list[0], null, CT);
                Check(File.ReadAllText(Path.Combine(work, "Games", "mygame", "new.txt")) == "v2"
                      && GameInstaller.ReadMarker(work, installedGame).Version == "1.1.0", "update installed");
                // The old folder must end up as "<id>.previous", and the "<id>.installing" staging
                // folder must not remain.
                Check(File.Exists(Path.Combine(work, "Games", "mygame.previous", "old-only.txt"))
                      && !File.Exists(Path.Combine(work, "Games", "mygame", "old-only.txt"))
                      && !Directory.Exists(Path.Combine(work, "Games", "mygame.installing")), "previous version kept aside");
                report.Add("PASS: update swaps in the new version and keeps the previous folder as .previous");

                // Interrupted download resumes from the partial file; cancel keeps it; sha256 is kept.
                sb.AddGame("bigone", "Big One", 0M, true);
                // This release is placed directly in the fake rather than published. The zip holds
                // a single 400 KiB random exe, so it is large enough to cut partway through.
                sb.PutRelease("bigone", "2.0", MakeZip(new Dictionary<string, byte[]> { { "Big.exe", Big(400 * 1024, 4) } }), "Big.exe", null);
                ReleaseInfo big = ds.Releases(player).First(x => x.GameId == "bigone");
                sb.DropNextDownloadAfter = 150 * 1024;                      // first attempt dies on the wire
                // Requests are counted before the call so that Skip isolates only the requests
                // made by this install.
                int beforeBig = sb.Requests.Count(x => x.Path == "/v1/download/bigone");
                ds.DownloadAndInstall(player, null, big, null, CT);
                var bigReqs = sb.Requests.Where(x => x.Path == "/v1/download/bigone").Skip(beforeBig).ToList();
                // Exactly two requests: the first without a Range header and the second resuming
                // from a non-zero offset. A Range of "bytes=0-" would mean a full restart and
                // fails the check.
                Check(bigReqs.Count == 2 && bigReqs[0].Range == "" && bigReqs[1].Range.StartsWith("bytes=") && bigReqs[1].Range != "bytes=0-",
                      "resumed with Range after drop: " + string.Join(",", bigReqs.Select(x => "[" + x.Range + "]")));
                Check(File.Exists(Path.Combine(work, "Games", "bigone", "Big.exe")), "resumed install");
                report.Add("PASS: dropped connection resumes from the partial file (HTTP Range) and installs");

                // Cancel keeps the partial file, then resumes.
                string bigPart = Path.Combine(work, "Downloads", "bigone-2.0.zip.part");
                // The installed folder is removed so the checks after the cancel reflect only the
                // cancelled run.
                Directory.Delete(Path.Combine(work, "Games", "bigone"), true);
                var cts = new System.Threading.CancellationTokenSource();
                bool cancelled = false;
                try {
                    // The token is cancelled on the first download-phase progress report. The
                    // cancellation surfaces as OperationCanceledException, not AuthException, so
                    // it is caught directly.
                    ds.DownloadAndInstall(player, null, big, p => { if (p.Phase == "กำลังดาวน์โหลด") cts.Cancel(); }, cts.Token);
                } catch (OperationCanceledException) { cancelled = true; }
                // The .part file must hold some but not all of the bytes, and no game folder may
                // be created.
                Check(cancelled && File.Exists(bigPart) && new FileInfo(bigPart).Length > 0
                      && new FileInfo(bigPart).Length < big.SizeBytes && !Directory.Exists(Path.Combine(work, "Games", "bigone")),
                      "cancel keeps the partial file and installs nothing");
                long partial = new FileInfo(bigPart).Length;
                int beforeResume = sb.Requests.Count(x => x.Path == "/v1/download/bigone");
                ds.DownloadAndInstall(player, null, big, null, CT);
                var resume = sb.Requests.Where(x => x.Path == "/v1/download/bigone").Skip(beforeResume).ToList();
                // Exactly one request, resuming at the kept length. For example, if 98,304 bytes
                // were kept, the header must be "bytes=98304-".
                Check(resume.Count == 1 && resume[0].Range == "bytes=" + partial + "-"
                      && File.Exists(Path.Combine(work, "Games", "bigone", "Big.exe")),
                      "continues the cancelled download: " + string.Join(",", resume.Select(x => "[" + x.Range + "]")));
                report.Add("PASS: cancel keeps the partial file; the next download continues from it");

                // sha256 mismatch -> the bad file is deleted, nothing is installed.
                sb.AddGame("broken", "Broken", 0M, true);
                // This release records a sha256 that is expected not to match the zip's bytes.
                sb.PutRelease("broken", "1.0", MakeZip(new Dictionary<string, byte[]> { { "B.exe", Big(1000, 5) } }), "B.exe", new string('0', 64));
                ReleaseInfo broken = ds.Releases(player).First(x => x.GameId == "broken");
                var bad = Expect(() => ds.DownloadAndInstall(player, null, broken, null, CT));
                // The mismatch must give bad_file, leave no game folder and delete the .part file,
                // so a later attempt starts from scratch.
                Check(bad.Code == "bad_file" && !Directory.Exists(Path.Combine(work, "Games", "broken"))
                      && !File.Exists(Path.Combine(work, "Downloads", "broken-1.0.zip.part")), "sha mismatch rejected");
                report.Add("PASS: a file with the wrong sha256 is deleted and never installed");

                // Zip slip: a package with ../ paths is rejected and nothing leaks outside the game folder.
                sb.PutRelease("mygame", "6.6.6", MakeZip(new Dictionary<string, byte[]> {
                    { "MyGame.exe", Big(10, 6) }, { "../../evil.txt", Encoding.UTF8.GetBytes("x") } }), "MyGame.exe", null);
                // The 6.6.6 release is now the current one for mygame, and the existing installed
                // game is passed in. A failure here must leave version 1.1.0 intact.
                ReleaseInfo evil = ds.Releases(player).First(x => x.GameId == "mygame");
                bool threw = false;
                // A bad package is reported as InvalidDataException rather than AuthException, so
                // Expect cannot be used here.
                try { ds.DownloadAndInstall(player, installedGame, evil, null, CT); } catch (InvalidDataException) { threw = true; }
                // Neither the root nor Games may gain evil.txt. The marker must still say 1.1.0,
                // and the staging folder and downloaded zip must both be gone.
                Check(threw && !File.Exists(Path.Combine(work, "evil.txt")) && !File.Exists(Path.Combine(work, "Games", "evil.txt"))
                      && GameInstaller.ReadMarker(work, installedGame).Version == "1.1.0"
                      && !Directory.Exists(Path.Combine(work, "Games", "mygame.installing"))
                      && !File.Exists(Path.Combine(work, "Downloads", "mygame-6.6.6.zip")), "zip-slip rejected");

                // A package whose game exe is missing from the published build is rejected.
                sb.PutRelease("mygame", "6.6.7", MakeZip(new Dictionary<string, byte[]> { { "Other.exe", Big(10, 8) } }), "MyGame.exe", null);
                // Here the recorded exe path names MyGame.exe, but the zip only contains
                // Other.exe, so the package must be refused.
                threw = false;
                try { ds.DownloadAndInstall(player, installedGame, ds.Releases(player).First(x => x.GameId == "mygame"), null, CT); }
                catch (InvalidDataException) { threw = true; }
                Check(threw && GameInstaller.ReadMarker(work, installedGame).Version == "1.1.0", "package without the game exe rejected");
                report.Add("PASS: packages with ../ paths or without the game .exe are rejected; the installed version stays intact");

                // Version marker is found whether the game sits under Games or somewhere else; updates
                // for a game outside Games are installed under Games/<id> instead.
                var pathGame = new Game { Id = "mygame", Executable = Path.Combine(work, "Games", "mygame", "MyGame.exe") };
                // An absolute exe path that lies under the root's Games folder must map to the
                // same relative path, folder name and marker as the relative form.
                Check(GameInstaller.RelativeGamesPath(work, pathGame) == "Games/mygame/MyGame.exe"
                      && GameInstaller.FolderName(work, pathGame, "mygame") == "mygame"
                      && GameInstaller.ReadMarker(work, pathGame).Version == "1.1.0", "absolute path inside Games maps to the same install folder");
                var outside = new Game { Id = "mygame", Executable = exeFile };
                // The marker is written into the source folder next to exeFile. Reading it through
                // a Game that points at that exe must find version 1.0.0.
                GameInstaller.WriteMarker(src, rel);          // next to the exe (SourceExe="" -> source folder == game dir)
                Check(GameInstaller.RelativeGamesPath(work, outside) == null
                      && GameInstaller.FolderName(work, outside, "mygame") == "mygame"
                      && GameInstaller.ReadMarker(work, outside).Version == "1.0.0", "game outside Games: marker next to the exe, updates go to Games/<id>");
                // The marker records a game id; a Game with another id pointing at the same exe
                // must get null back.
                Check(GameInstaller.ReadMarker(work, new Game { Id = "other", Executable = exeFile }) == null, "marker of another game id ignored");

                // Publish excludes the local version marker from the published package.
                var publishedZip = ds.Publish(admin, "mygame", "เกมของฉัน", 0M, "1.2.0", exeFile, "", null, CT);
                // The uploaded bytes are read back straight from the fake's object store. This
                // shows the marker written just above was left out of the package and that entry
                // names use '/'.
                using (var zr = new ZipArchive(new MemoryStream(sb.Objects[publishedZip.ObjectKey]))) {
                    Check(zr.Entries.All(x => !x.FullName.EndsWith(GameInstaller.MarkerFile))
                          && zr.Entries.Any(x => x.FullName == "MyGame_Data/level.bin"), "published zip excludes the local version marker and uses / paths");
                }
                report.Add("PASS: install folder and version marker found for relative, absolute and outside-Games game paths");

                // Paid game requires an entitlement even for the Worker; granted access downloads fine.
                sb.AddGame("paid", "Paid", 199M, true);
                // A priced game is hidden from a player without an entitlement but listed for the
                // admin.
                sb.PutRelease("paid", "1.0", MakeZip(new Dictionary<string, byte[]> { { "P.exe", Big(1000, 7) } }), "P.exe", null);
                Check(!ds.Releases(player).Any(x => x.GameId == "paid") && ds.Releases(admin).Any(x => x.GameId == "paid"),
                      "paid game hidden without entitlement");
                // A ReleaseInfo built by hand skips the release list, so the request reaches the
                // worker itself. The worker must still answer 403 with no_access.
                var refused = Expect(() => { var z = new ReleaseInfo { GameId = "paid", Version = "1.0", SizeBytes = 10, Sha256 = new string('0', 64), ExePath = "P.exe" }; ds.DownloadAndInstall(player, null, z, null, CT); });
                Check(refused.Code == "no_access" && refused.Status == 403, "worker refuses paid game: " + refused.Code);
                // After the fake grants the entitlement, the same listing must include the paid
                // game.
                sb.Grant("player@example.com", "paid");
                Check(ds.Releases(player).Any(x => x.GameId == "paid"), "granted game visible");
                report.Add("PASS: a paid game needs an entitlement; the Worker refuses a direct download without it");

                // Tokens the server does not know are reported as an expired session.
                var dead = new AuthSession { UserId = "x", Email = "x@example.com", AccessToken = "nope", RefreshToken = "nope", ExpiresAt = Net.UnixNow() + 3600 };
                // The expiry time lies an hour ahead, so only the server's rejection of the
                // unknown tokens can produce session_expired.
                Check(Expect(() => ds.DownloadAndInstall(dead, null, big, null, CT)).Code == "session_expired", "expired session on worker");

                // DownloadUrl handling: missing, insecure, placeholder, path. The host is never echoed.
                var noUrl = new DownloadService(new LoginService(OnlineConfig.FromValues(sb.Url, "sb_publishable_testkey", null), store), work);
                // With no download URL the service is unavailable. Its Problem text must not
                // contain the server's address.
                Check(!noUrl.Available && noUrl.Problem != null && !noUrl.Problem.Contains("127.0.0.1"), "no DownloadUrl: unavailable, host not shown");
                // The download URL follows the same rules as the project URL: https only, no
                // placeholder host and no path.
                Check(OnlineConfig.FromValues(sb.Url, "sb_publishable_testkey", "http://example.com").DownloadProblem != null
                      && OnlineConfig.FromValues(sb.Url, "sb_publishable_testkey", "https://YOUR-WORKER.YOUR-SUBDOMAIN.workers.dev").DownloadProblem != null
                      && OnlineConfig.FromValues(sb.Url, "sb_publishable_testkey", "https://w.example.dev/v1").DownloadProblem != null,
                      "plain http, placeholder and path download urls rejected");

                // Missing download tables give an actionable message.
                sb.DownloadsMissing = true;
                // Releases throws downloads_setup_missing, and the message names the SQL file to
                // run.
                var missing = Expect(() => ds.Releases(player));
                Check(missing.Code == "downloads_setup_missing" && missing.Message.Contains("supabase-downloads.sql"),
                      "downloads tables missing: " + missing.Code);
                sb.DownloadsMissing = false;
                report.Add("PASS: expired session, missing/insecure DownloadUrl and missing Supabase tables give clear messages");
            }
        }

        // ---- live-streaming account row, follow, and the admin backend ----

        // The TikTokBridge protocol is compatible: status/live become BridgeLive, junk is ignored.
        // Then the real TCP watcher runs against a local bridge until the game "closes".
        static void LiveAndAdminTests(string dir, List<string> report) {
            // --- Live.Apply ---
            var b = new BridgeLive();
            // Apply parses one bridge message into the BridgeLive object and returns whether the
            // message was accepted. A connected status sets Connected and the account name.
            Check(Live.Apply(b, "{\"event\":\"status\",\"state\":\"connected\",\"streamer\":\"demo.user\"}")
                  && b.Connected && b.Tiktok == "demo.user", "bridge connected");
            Check(Live.Apply(b, "{\"event\":\"live\",\"streamer\":\"demo.user\",\"nickname\":\"เดโม่\",\"avatar\":\"https://p16-sign-sg.tiktokcdn.com/a/b.jpeg?x=1\",\"viewers\":1234}")
                  && b.Viewers == 1234 && b.Nickname == "เดโม่" && b.Avatar.StartsWith("https://p16-sign-sg.tiktokcdn.com/"),
                  "bridge live info");
            // The second live message carries an avatar from another host and negative viewers.
            // The avatar keeps its earlier TikTok CDN value and the viewers are clamped to 0.
            Live.Apply(b, "{\"event\":\"live\",\"streamer\":\"demo.user\",\"avatar\":\"https://evil.example.com/x.png\",\"viewers\":-5}");
            Check(b.Avatar.StartsWith("https://p16-sign-sg.tiktokcdn.com/") && b.Viewers == 0, "non-TikTok avatar ignored, negative viewers clamped");
            // A message for a different streamer than the connected one returns false and changes
            // nothing.
            Check(!Live.Apply(b, "{\"event\":\"live\",\"streamer\":\"someone.else\",\"viewers\":99}") && b.Viewers == 0, "live info for another account ignored");
            Check(!Live.Apply(b, "not json") && !Live.Apply(b, "{\"event\":\"gift\",\"userId\":\"1\"}"), "junk and game events ignored");
            // An account name with a space and '!' is accepted as a message (true) but must not
            // leave the bridge marked connected.
            Check(Live.Apply(b, "{\"event\":\"status\",\"state\":\"connected\",\"streamer\":\"bad name!\"}") && !b.Connected, "invalid account name not treated as live");
            Live.Apply(b, "{\"event\":\"status\",\"state\":\"connected\",\"streamer\":\"demo.user\"}");
            // The ended status clears both Connected and the account name, back to "".
            Check(Live.Apply(b, "{\"event\":\"status\",\"state\":\"ended\",\"streamer\":\"demo.user\"}") && !b.Connected && b.Tiktok == "", "stream end clears state");
            // Worked cases: 950 stays as is, 1,200 becomes 1.2K, 15,400 becomes 15K (no decimal at
            // this size) and 2,500,000 becomes 2.5M.
            Check(Live.Count(950) == "950" && Live.Count(1200) == "1.2K" && Live.Count(15400) == "15K" && Live.Count(2500000) == "2.5M", "viewer count format");
            report.Add("PASS: TikTokBridge messages: connected/live/ended parsed; foreign account, bad names, non-TikTok avatars and junk ignored; 1.2K format");

            // --- LiveWatcher over TCP ---
            int port = FreePort();
            // The listener plays the game's bridge on a free loopback port. The watcher is the
            // client that connects to it.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var reports = new List<BridgeLive>();
            int ends = 0;
            bool running = true;
            var gate = new object();
            // The callbacks run on the watcher's thread, so every access to reports and ends takes
            // the gate lock. The running delegate is how the check tells the watcher the game has
            // closed. Both intervals are set to 1 second to keep the waits short.
            var watcher = new LiveWatcher(() => running, x => { lock (gate) reports.Add(x); }, () => { lock (gate) ends++; }, port)
                              { ReportSeconds = 1, RetrySeconds = 1 };
            watcher.Start();
            // AcceptTcpClient blocks until the watcher started above connects.
            using (var client = listener.AcceptTcpClient()) {
                var ns = client.GetStream();
                // Messages are newline-terminated UTF-8 lines and are flushed immediately so the
                // watcher sees each one at once.
                Action<string> send = t => { var d = Encoding.UTF8.GetBytes(t + "\n"); ns.Write(d, 0, d.Length); ns.Flush(); };
                // Not live: nothing may be sent to the server.
                send("{\"event\":\"status\",\"state\":\"idle\",\"streamer\":\"\"}");
                // 300 ms gives the watcher time to act on the idle status. No report may arrive
                // while not live.
                System.Threading.Thread.Sleep(300);
                lock (gate) Check(reports.Count == 0, "no report while not live");
                // Go live.
                send("{\"event\":\"status\",\"state\":\"connected\",\"streamer\":\"streamer_one\"}");
                send("{\"event\":\"live\",\"streamer\":\"streamer_one\",\"nickname\":\"Streamer One\",\"avatar\":\"\",\"viewers\":42}");
                // Polls for up to 40 × 100 ms, or 4 seconds, until a report with 42 viewers
                // appears.
                for (int i = 0; i < 40; i++) {
                    lock (gate) if (reports.Any(x => x.Viewers == 42)) break;
                    System.Threading.Thread.Sleep(100);
                }
                lock (gate) Check(reports.Any(x => x.Tiktok == "streamer_one" && x.Viewers == 42 && x.Nickname == "Streamer One"),
                                  "report while live: " + reports.Count);
                System.Threading.Thread.Sleep(1300);                 // periodic re-report while the game is open
                lock (gate) Check(reports.Count >= 2, "periodic report while live");
                // Stream ends -> one explicit end report.
                send("{\"event\":\"status\",\"state\":\"ended\",\"streamer\":\"streamer_one\"}");
                // Waits up to 3 seconds for the end callback after the ended status.
                for (int i = 0; i < 30; i++) { lock (gate) if (ends > 0) break; System.Threading.Thread.Sleep(100); }
                lock (gate) Check(ends == 1, "end reported when the stream stops");
                // The report count is captured right after the end. A further 1.3 seconds, past
                // the 1-second report interval, must add nothing.
                int afterEnd; lock (gate) afterEnd = reports.Count;
                System.Threading.Thread.Sleep(1300);
                lock (gate) Check(reports.Count == afterEnd, "no reports after the stream stops");
                // It went live again, then the game closed: the row must be removed.
                send("{\"event\":\"status\",\"state\":\"connected\",\"streamer\":\"streamer_one\"}");
                // Waiting for a fresh report shows the watcher is live again before the game is
                // marked closed.
                for (int i = 0; i < 30; i++) { lock (gate) if (reports.Count > afterEnd) break; System.Threading.Thread.Sleep(100); }
                // Setting running to false stands in for the game closing. Because the stream is
                // live at that moment, the watcher must report an end on its way out.
                running = false;
            }
            // Join(5000) must return true, meaning the watcher stopped within 5 seconds.
            Check(watcher.Join(5000), "watcher stops when the game closes");
            // Two ends in total: one when the stream stopped, and one when the game closed while
            // live.
            lock (gate) Check(ends == 2, "end reported when the game closes while live (" + ends + ")");
            listener.Stop();
            report.Add("PASS: live watcher reads the game's bridge over TCP: reports while live, ends on stream stop and on game exit");

            // --- backend endpoints against the fake ---
            string work = Path.Combine(dir, "live");
            // A fresh work folder and fake server for the live list, follow and admin endpoints,
            // all reached through StoreOnline.
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Directory.CreateDirectory(work);
            using (var sb = new FakeSupabase()) {
                var cfg = OnlineConfig.FromValues(sb.Url, "sb_publishable_testkey", sb.Url);
                var svc = new LoginService(cfg, new SessionStore(Path.Combine(work, "session.dat")));
                AuthSession admin = svc.SignUp("admin@example.com", "password123", "Admin", false).Session;
                // The admin session was issued before the role change on the fake, so its local
                // Role is also set to "admin" to match.
                sb.SetRole("admin@example.com", "admin"); admin.Role = "admin";
                AuthSession player = svc.SignUp("player@example.com", "password123", "Player", false).Session;
                AuthSession fan = svc.SignUp("fan@example.com", "password123", "Fan", false).Session;
                sb.AddGame("paidgame", "Grilled Squid", 199M, true);
                sb.AddGame("freegame", "Free Game", 0M, true);
                var on = new StoreOnline(svc);
                // 1,500 viewers should show as "1.5K" in the list.
                var live = new BridgeLive { Connected = true, Tiktok = "player.live", Nickname = "Player", Avatar = "https://p16-sign-sg.tiktokcdn.com/x/y.jpeg", Viewers = 1500 };

                // A non-member cannot appear live on a paid game, and no list shows them.
                var blocked = Expect(() => on.Heartbeat(player, "paidgame", live));
                // The player has no membership, so a heartbeat on the paid game must be refused.
                // The next heartbeat on the free game is allowed.
                Check(blocked.Code == "not_allowed", "non-member cannot appear live on a paid game: " + blocked.Code);
                on.Heartbeat(player, "freegame", live);
                var rows = on.LiveNow(fan);
                // The viewer sees one row with the formatted count, the game title and the live
                // link built from the account name. IsMe is false for the viewer and true when the
                // streamer lists it.
                Check(rows.Count == 1 && rows[0].Tiktok == "player.live" && rows[0].ViewersDisplay == "1.5K"
                      && rows[0].GameTitle == "Free Game" && !rows[0].IsMe
                      && rows[0].LiveUrl == "https://www.tiktok.com/@player.live/live", "live list for viewers");
                Check(on.LiveNow(player)[0].IsMe, "own row marked");

                // Follow / unfollow.
                on.Follow(fan, rows[0].StreamerId, true);
                // Following uses the row's StreamerId. Following must flip on, then off again, as
                // seen in the viewer's list.
                Check(on.LiveNow(fan)[0].Following, "follow");
                on.Follow(fan, rows[0].StreamerId, false);
                Check(!on.LiveNow(fan)[0].Following, "unfollow");
                // A streamer id that is not a UUID and an account name with a space are both
                // refused locally as bad_input.
                Check(Expect(() => on.Follow(fan, "not-a-uuid", true)).Code == "bad_input", "bad streamer id rejected locally");
                Check(Expect(() => on.Heartbeat(player, "freegame", new BridgeLive { Connected = true, Tiktok = "bad name" })).Code == "bad_input",
                      "bad account rejected locally");
                // LiveEnd must remove the player's row from everyone's list.
                on.LiveEnd(player);
                Check(on.LiveNow(fan).Count == 0, "live end removes the row");
                report.Add("PASS: live list: only accounts allowed to play appear; follow/unfollow; 1.5K viewers; TikTok live link; end removes the row");

                // Admin backend: non-admins get not_admin, admin panel data and role changes work.
                Check(Expect(() => on.Overview(player)).Code == "not_admin", "player cannot open admin overview");
                // Every admin call must refuse a plain player with not_admin.
                Check(Expect(() => on.Users(player, "", 10)).Code == "not_admin", "player cannot list users");
                Check(Expect(() => on.SetRole(player, "fan@example.com", "admin")).Code == "not_admin", "player cannot make admins");
                AdminOverview ov = on.Overview(admin);
                // UsersTotal 3 matches the three sign-ups above, with one admin among them.
                Check(ov.UsersTotal == 3 && ov.Admins == 1 && ov.RevenueTotal == 19900, "overview numbers");
                Check(on.Payments(admin, 20).Count == 1, "payments list");
                var found = on.Users(admin, "fan@", 20);
                Check(found.Count == 1 && found[0].Email == "fan@example.com" && !found[0].IsAdmin, "user search");
                // The role change is checked through a fresh user search, then set back to user.
                on.SetRole(admin, "fan@example.com", "admin");
                Check(on.Users(admin, "fan@", 20)[0].IsAdmin, "make admin");
                on.SetRole(admin, "fan@example.com", "user");
                // An admin demoting their own account gets cannot_change_self. A string that is
                // not an email is refused locally.
                Check(Expect(() => on.SetRole(admin, "admin@example.com", "user")).Code == "cannot_change_self", "cannot demote self");
                Check(Expect(() => on.SetRole(admin, "nobody", "admin")).Code == "bad_input", "bad email rejected locally");

                // Hide a streamer: disappears from the live list, and back.
                on.Heartbeat(player, "freegame", live);
                string pid = on.LiveNow(fan)[0].StreamerId;
                // Hiding takes the streamer id, a flag and a reason. A hidden streamer must vanish
                // from the viewer's list, and unhiding must bring the row back.
                on.HideStreamer(admin, pid, true, "ทดสอบ");
                Check(on.LiveNow(fan).Count == 0, "admin hides streamer");
                // Only an admin may change the hidden flag.
                Check(Expect(() => on.HideStreamer(player, pid, false, "")).Code == "not_admin", "player cannot unhide");
                on.HideStreamer(admin, pid, false, "");
                Check(on.LiveNow(fan).Count == 1, "admin unhides streamer");
                report.Add("PASS: admin backend: overview, payments, user search, set role (not self), hide streamer — all refused for non-admins");
            }
        }

        // End-to-end launcher self-update: admin publishes a NEW SIGNED launcher build from the app,
        // a plain user's updater finds it, verifies the RSA signature, downloads it and swaps the exe.
        // Tampered update info must be rejected without touching anything.
        static void LauncherUpdateTests(string dir, List<string> report) {
            // Launcher self-update end to end: publish by an admin, discovery by a player,
            // download, swap, rejection of altered manifests and files, and the rollback rules.
            string work = Path.Combine(dir, "launcher-update");
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Directory.CreateDirectory(work);
            // Two fresh 3072-bit RSA key pairs. key signs releases; the second pair produces a
            // signature the embedded public key must not accept.
            using (var key = new RSACryptoServiceProvider(3072))            // private key: the person who signs
            using (var attacker = new RSACryptoServiceProvider(3072))       // a different key pair
            using (var sb = new FakeSupabase()) {
                // With PersistKeyInCsp false the generated keys are not kept in the machine's key
                // container after disposal.
                key.PersistKeyInCsp = false; attacker.PersistKeyInCsp = false;
                // Only the public half is exported. It is the key embedded in the updater that
                // checks signatures.
                string pub = key.ToXmlString(false);

                var cfg = OnlineConfig.FromValues(sb.Url, "sb_publishable_testkey", sb.Url);
                var svc = new LoginService(cfg, new SessionStore(Path.Combine(work, "session.dat")));
                AuthSession admin = svc.SignUp("admin@example.com", "password123", "Admin", false).Session;
                sb.SetRole("admin@example.com", "admin"); admin.Role = "admin";
                AuthSession player = svc.SignUp("player@example.com", "password123", "Player", false).Session;
                var ds = new DownloadService(svc, work);
                // The updater gets only the server URL and the public key. It needs no session,
                // which is why the player can check for updates without signing in.
                var up = new LauncherUpdater(sb.Url, pub);

                // Available requires both a server URL and a non-empty key.
                Check(up.Available && !new LauncherUpdater(sb.Url, "").Available && !new LauncherUpdater(null, pub).Available,
                      "updater needs server + embedded key");
                Check(up.Latest() == null, "no release yet");
                // Versions compare by number per segment, so "1.10.0" is newer than "1.4.0" even
                // though it sorts lower as text, and a missing segment counts as 0.
                Check(LauncherUpdater.Compare("1.10.0", "1.4.0") > 0
                      && LauncherUpdater.Compare("1.4", "1.4.0") == 0 && LauncherUpdater.Compare("1.3.9", "1.4.0") < 0, "numeric version compare");
                report.Add("PASS: launcher update: version compare; no release on server -> nothing to do");

                // A new build: any bytes that start with MZ.
                string newExe = Path.Combine(work, "build-1.5.0.exe");
                // The first two bytes are set to "MZ", the DOS/PE executable signature.
                byte[] build = Big(300000, 9); build[0] = (byte)'M'; build[1] = (byte)'Z';
                File.WriteAllBytes(newExe, build);

                // Non-admin cannot publish, even with the private key available.
                var refused = Expect(() => ds.PublishLauncher(player, newExe, "1.5.0", "x", rel => LauncherUpdater.Sign(key, rel), null, CT));
                // The player is refused with status 403 even though a signing callback is
                // supplied, so publishing depends on the server role and not on holding the key.
                Check(refused.Status == 403, "non-admin cannot publish launcher: " + refused.Code);
                // A version with a suffix such as "-beta" is refused as bad_input.
                Check(Expect(() => ds.PublishLauncher(admin, newExe, "1.5.0-beta", "x", rel => LauncherUpdater.Sign(key, rel), null, CT)).Code == "bad_input", "bad version");

                // The signing callback receives the release record to sign. The published record
                // must report the file's exact size and its sha256.
                LauncherRelease published = ds.PublishLauncher(admin, newExe, "1.5.0", "แก้บั๊ก • เพิ่มระบบอัปเดต",
                    rel => LauncherUpdater.Sign(key, rel), null, CT);
                Check(published.Version == "1.5.0" && published.Size == build.Length
                      && published.Sha256 == GameInstaller.Sha256Bytes(build), "published release");
                report.Add("PASS: launcher publish: admin only, signed locally, uploaded and announced");

                // The plain user sees the new release and decides it is newer.
                LauncherRelease seen = up.Latest();
                // Latest reads the announced release and verifies its signature against the
                // embedded public key. The Thai notes must come through unchanged.
                Check(seen != null && seen.Version == "1.5.0" && seen.Notes == "แก้บั๊ก • เพิ่มระบบอัปเดต", "latest read + signature ok");
                // IsNewer is strict: the same version and a higher local version are not offered.
                Check(LauncherUpdater.IsNewer(seen, "1.4.0") && !LauncherUpdater.IsNewer(seen, "1.5.0") && !LauncherUpdater.IsNewer(seen, "1.6"),
                      "only newer versions offered");

                // Download it into a separate slot, then swap it in: old build kept, new build runs.
                string appdir = Path.Combine(work, "app");
                Directory.CreateDirectory(appdir);
                string exe = Path.Combine(appdir, "JalneTix.exe");
                File.WriteAllBytes(exe, Encoding.ASCII.GetBytes("MZ old version"));
                // The new build is staged as "<exe>.new" beside the running exe, and its bytes
                // must equal the published build.
                string staged = up.Download(seen, exe, null, CT);
                Check(staged == exe + ".new" && File.ReadAllBytes(staged).SequenceEqual(build), "download verified");
                // Swap makes the staged file the exe and keeps the previous exe as "<exe>.old",
                // leaving no .new behind.
                LauncherUpdater.Swap(exe, staged);
                Check(File.ReadAllBytes(exe).SequenceEqual(build) && Encoding.ASCII.GetString(File.ReadAllBytes(exe + ".old")) == "MZ old version"
                      && !File.Exists(staged), "swap keeps old as .old");
                // CleanupOld deletes the .old copy that remains after a swap.
                LauncherUpdater.CleanupOld(exe);
                Check(!File.Exists(exe + ".old"), "old removed on next start");
                report.Add("PASS: launcher update: signed release downloaded, size+sha256 checked, exe swapped (old kept until next start)");

                // Tamper resistance: any change to the manifest or file must be rejected, nothing touched.
                string good = sb.LauncherLatest;
                // Each forged manifest starts from the good JSON. One field is replaced and the
                // rest is serialized back, so exactly one thing differs from what was signed.
                Func<string, string, object, string> forge = (json, field, val) => {
                    var dict = Storage.Json.DeserializeObject(json) as Dictionary<string, object>;
                    dict[field] = val;
                    return Storage.Json.Serialize(dict);
                };
                // Every signed field is altered once, the signature is removed once, and once a
                // valid signature from the other key pair is put in its place.
                string[] forged = {
                    forge(good, "notes", "ติดตั้งโปรแกรมนี้ด้วย http://evil"),          // notes changed -> signature breaks
                    forge(good, "version", "9.9.9"),                                     // version changed
                    forge(good, "sha256", new string('a', 64)),                          // hash changed
                    forge(good, "size", 5),                                              // size changed
                    forge(good, "signature", ""),                                        // removed
                    forge(good, "signature", LauncherUpdater.Sign(attacker, new LauncherRelease { Version = "1.5.0", Sha256 = published.Sha256, Size = published.Size, Notes = published.Notes })), // wrong key
                };
                // Each forged manifest in turn must fail with bad_signature. The good manifest is
                // put back afterwards for the download checks.
                foreach (string f in forged) {
                    sb.LauncherLatest = f;
                    Check(Expect(() => up.Latest()).Code == "bad_signature", "tampered manifest rejected: " + f);
                }
                report.Add("PASS: tampered update info (notes, version, hash, size, missing or foreign signature) rejected");
                sb.LauncherLatest = good;

                // A swapped file (different from sha256) and a truncated file must be rejected on download.
                File.WriteAllBytes(exe, Encoding.ASCII.GetBytes("MZ current"));
                // A byte is flipped at offset 1000, so the length matches but the hash does not.
                byte[] tampered = (byte[])build.Clone(); tampered[1000] ^= 0xFF;
                sb.LauncherServeOverride = tampered;
                Check(Expect(() => up.Download(seen, exe, null, CT)).Code == "bad_file", "swapped file rejected");
                // The file is cut to its first 1,000 bytes, then padded with 10 extra zero bytes.
                // Both must fail as bad_file, just like the changed byte.
                sb.LauncherServeOverride = build.Take(1000).ToArray();
                Check(Expect(() => up.Download(seen, exe, null, CT)).Code == "bad_file", "truncated file rejected");
                byte[] padded = build.Concat(new byte[10]).ToArray();
                sb.LauncherServeOverride = padded;
                Check(Expect(() => up.Download(seen, exe, null, CT)).Code == "bad_file", "oversized file rejected");
                sb.LauncherServeOverride = null;
                // After all three rejections the current exe must be unchanged and no .new file
                // may be left.
                Check(Encoding.ASCII.GetString(File.ReadAllBytes(exe)) == "MZ current" && !File.Exists(exe + ".new"),
                      "current exe untouched after rejected downloads");
                report.Add("PASS: swapped, truncated or oversized update file rejected; current program untouched");

                // Rollback policy: an older version can never be published; and a failed swap restores.
                Check(Expect(() => ds.PublishLauncher(admin, newExe, "1.4.9", "old", rel => LauncherUpdater.Sign(key, rel), null, CT)).Code == "not_newer",
                      "older version not publishable");
                // The staged path names a file that does not exist, so Swap must throw
                // FileNotFoundException. Check(false) inside the try throws a plain Exception,
                // which this catch does not swallow, so a Swap that did not throw still fails the
                // run.
                File.WriteAllBytes(exe, Encoding.ASCII.GetBytes("MZ keep me"));
                try { LauncherUpdater.Swap(exe, Path.Combine(appdir, "missing.new")); Check(false, "swap with missing file should fail"); }
                catch (FileNotFoundException) { }
                // Even after the failed swap, the exe must hold its original bytes.
                Check(Encoding.ASCII.GetString(File.ReadAllBytes(exe)) == "MZ keep me", "failed swap restores current exe");
                report.Add("PASS: older version cannot be published; failed swap restores the current program");
            }
        }

        // Membership: status shown by the app is enforced by the Worker, the PromptPay API is
        // fake and payments are verified server-side.
        static void MembershipTests(string dir, List<string> report) {
            // Membership and payments against the fake: status, play tickets, PromptPay checkout,
            // the yearly plan, cancellation and admin grant or revoke.
            string work = Path.Combine(dir, "membership");
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Directory.CreateDirectory(work);
            using (var sb = new FakeSupabase()) {
                // admin, player and other are three separate accounts, so claims on one account's
                // payment can be tested from another.
                var cfg = OnlineConfig.FromValues(sb.Url, "sb_publishable_testkey", sb.Url);
                var svc = new LoginService(cfg, new SessionStore(Path.Combine(work, "session.dat")));
                AuthSession admin = svc.SignUp("admin@example.com", "password123", "Admin", false).Session;
                sb.SetRole("admin@example.com", "admin"); admin.Role = "admin";
                AuthSession player = svc.SignUp("player@example.com", "password123", "Player", false).Session;
                AuthSession other = svc.SignUp("other@example.com", "password123", "Other", false).Session;
                var ds = new DownloadService(svc, work);
                sb.AddGame("paidgame", "Paid", 199M, true);
                sb.PutRelease("paidgame", "1.0", MakeZip(new Dictionary<string, byte[]> { { "P.exe", Big(500, 3) } }), "P.exe", null);
                sb.AddGame("freegame", "Free", 0M, true);

                // Not a member yet: no access to paid games.
                MembershipInfo m = ds.GetMembership(player);
                // The monthly price is held in satang: 19,900 satang is ฿199.00 for 30 days.
                Check(!m.IsMember && !m.IsAdmin && m.PriceSatang == 19900 && m.Days == 30 && m.PriceText == "฿199.00", "non-member status");
                Check(!ds.Releases(player).Any(x => x.GameId == "paidgame"), "non-member cannot see paid release");
                // A non-member gets no play ticket for the paid game (not_member, 403), while a
                // free game's ticket must match TicketRe.
                AuthException gated = Expect(() => ds.PlayTicket(player, "paidgame"));
                Check(gated.Code == "not_member" && gated.Status == 403, "non-member gets no ticket: " + gated.Code);
                Check(Membership.TicketRe.IsMatch(ds.PlayTicket(player, "freegame")), "free game ticket");
                report.Add("PASS: non-member: status read from server, paid game hidden, no play ticket (free game ticket ok)");

                // Start a payment: PromptPay QR payload -> PNG, hosted checkout goes through the Worker.
                PaymentStart pay = ds.StartPayment(player);
                // QrPng must begin with byte 137 (0x89), the first byte of the PNG signature. The
                // hosted checkout URL must pass SafeStripeUrl, and the expiry must lie in the
                // future.
                Check(Membership.PaymentIdRe.IsMatch(pay.PaymentId) && pay.QrPng != null && pay.QrPng[0] == 137
                      && pay.Test && DownloadService.SafeStripeUrl(pay.HostedUrl) && pay.ExpiresUtc > DateTime.UtcNow && pay.AmountSatang == 19900,
                      "payment start QR");
                // A payment that is still pending must not grant membership.
                Check(ds.PaymentStatus(player, pay.PaymentId).Status == "PENDING" && !ds.GetMembership(player).IsMember,
                      "pending payment grants nothing");
                // Another account may not check, and so cannot claim, this payment.
                Check(Expect(() => ds.PaymentStatus(other, pay.PaymentId)).Code == "not_yours", "other account cannot check/claim payment");

                // Simulate a verified webhook payment; the app confirms and gets +30 days once.
                sb.MarkPaid(pay.PaymentId);
                // MarkPaid simulates the verified webhook. The next status call must report
                // success with an end date more than 29 days ahead.
                PaymentResult done = ds.PaymentStatus(player, pay.PaymentId);
                Check(done.Succeeded && done.Until.HasValue && done.Until.Value > DateTime.UtcNow.AddDays(29), "paid -> succeeded with until");
                m = ds.GetMembership(player);
                Check(m.IsMember && m.Until.HasValue && m.Until.Value > DateTime.UtcNow.AddDays(29), "member after payment");
                PaymentResult again = ds.PaymentStatus(player, pay.PaymentId);
                // A second status call on the same paid payment returns the same end date, so the
                // 30 days are added only once.
                Check(again.Succeeded && again.Until == done.Until, "re-check does not extend twice");
                Check(ds.Releases(player).Any(x => x.GameId == "paidgame") && Membership.TicketRe.IsMatch(ds.PlayTicket(player, "paidgame")),
                      "member sees paid game and gets ticket");
                report.Add("PASS: PromptPay QR -> pending -> server-confirmed payment -> member +30 days (once); other accounts cannot claim it");

                // Yearly plan: ฿1,990 starts a 365-day span, stacking on top of the current one.
                DateTime before = ds.GetMembership(player).Until.Value;
                // The yearly plan costs 199,000 satang for 365 days.
                PaymentStart yearly = ds.StartPayment(player, "yearly");
                Check(yearly.AmountSatang == 199000 && yearly.Days == 365 && yearly.Plan == "yearly", "yearly payment start");
                sb.MarkPaid(yearly.PaymentId);
                PaymentResult extended = ds.PaymentStatus(player, yearly.PaymentId);
                // The end date must move by 365 days from the previous one within 0.01 day (about
                // 14 minutes), so the new span is added on top of the remaining membership.
                Check(extended.Succeeded && Math.Abs((extended.Until.Value - before).TotalDays - 365) < 0.01, "yearly adds 365 days on top");
                m = ds.GetMembership(player);
                // The saving is twelve monthly payments minus the yearly price: 12 × 19,900 =
                // 238,800, and 238,800 − 199,000 = 39,800 satang, or ฿398.
                Check(m.YearlyPriceSatang == 199000 && m.YearlyDays == 365 && m.YearlyPriceText == "฿1,990"
                      && m.YearlySavingSatang == 39800, "yearly plan info");
                // An unknown plan name is refused with bad_plan.
                Check(Expect(() => ds.StartPayment(player, "lifetime")).Code == "bad_plan", "unknown plan refused");
                report.Add("PASS: yearly plan ฿1,990 / 365 days (saves ฿398 vs monthly) stacks on the current membership");

                // Cancel an unpaid payment (closing the QR box): stops both sides, only own payment.
                PaymentStart pay2 = ds.StartPayment(other);
                Check(Expect(() => ds.CancelPayment(player, pay2.PaymentId)).Code == "not_yours", "cancel other's payment refused");
                // The owner can cancel an unpaid payment. It must end Failed, grant nothing, and
                // be counted once by the fake.
                PaymentResult cancelled = ds.CancelPayment(other, pay2.PaymentId);
                Check(cancelled.Failed && !ds.GetMembership(other).IsMember && sb.Cancels == 1, "cancel unpaid");
                // A payment id containing a space fails the local format check.
                Check(Expect(() => ds.PaymentStatus(player, "pi_bad id")).Code == "bad_input", "bad payment id");
                // A URL passes only when it uses https, its host is a Stripe host and not just one
                // that starts with that name, and it carries no user info.
                Check(!DownloadService.SafeStripeUrl("http://payments.stripe.com/x")
                      && !DownloadService.SafeStripeUrl("https://stripe.com.evil.example/x")
                      && !DownloadService.SafeStripeUrl("https://user@payments.stripe.com/x")
                      && DownloadService.SafeStripeUrl("https://payments.stripe.com/promptpay/x"),
                      "only https stripe.com pages may be opened");

                // Payments off: clear message; bad responses rejected.
                sb.PaymentsOff = true;
                // With payments switched off on the server, starting one gives payments_off and a
                // Thai explanation.
                AuthException off = Expect(() => ds.StartPayment(player));
                Check(off.Code == "payments_off" && off.Message.Contains("ยังไม่เปิด"), "payments off message");
                sb.PaymentsOff = false;
                report.Add("PASS: closing the QR cancels an unpaid payment; payments-off, bad ids and non-Stripe links handled");
                // A malformed ticket returned by the server must be refused as bad_response rather
                // than handed to the game.
                sb.BadTicket = true;
                Check(Expect(() => ds.PlayTicket(player, "paidgame")).Code == "bad_response", "malformed ticket rejected");
                sb.BadTicket = false;

                // Tickets not initialized / bad game id.
                sb.TicketsReady = false;
                // When the server has not set up tickets, the call reports not_initialized. A game
                // id containing "../" is refused as bad_game.
                Check(Expect(() => ds.PlayTicket(player, "paidgame")).Code == "not_initialized", "tickets not initialized");
                sb.TicketsReady = true;
                Check(Expect(() => ds.PlayTicket(player, "../x")).Code == "bad_game", "bad game id ticket");
                report.Add("PASS: play ticket format checked; server-not-ready and bad game id reported");

                // Admin grant / revoke.
                Check(Expect(() => ds.GrantMembership(player, "other@example.com", 30, "x")).Code == "not_admin", "non-admin grant refused");
                // Both grant and launch-key init are refused for a non-admin with not_admin.
                Check(Expect(() => ds.AdminInit(player)).Code == "not_admin", "non-admin init refused");
                // The email is matched without regard to case. A 7-day grant must end more than 6
                // days from now and make that account a member.
                DateTime? got = ds.GrantMembership(admin, "OTHER@example.com", 7, "ทดสอบ");
                Check(got.HasValue && got.Value > DateTime.UtcNow.AddDays(6) && ds.GetMembership(other).IsMember, "admin grant");
                // An unknown email gets no_such_user. A malformed email or a grant of 0 days is
                // refused as bad_input.
                Check(Expect(() => ds.GrantMembership(admin, "nobody@example.com", 7, "")).Code == "no_such_user", "grant unknown email");
                Check(Expect(() => ds.GrantMembership(admin, "bad-email", 7, "")).Code == "bad_input"
                      && Expect(() => ds.GrantMembership(admin, "other@example.com", 0, "")).Code == "bad_input", "grant input validation");
                // Revoke takes an email and a reason, and must end the membership at once.
                ds.RevokeMembership(admin, "other@example.com", "จบทดสอบ");
                Check(!ds.GetMembership(other).IsMember, "revoke");
                // AdminInit returns launch-key details. The check expects an X of 43 characters,
                // the given Kid and payments enabled.
                LaunchKeyInfo am = ds.AdminInit(admin);
                Check(am.X.Length == 43 && am.Kid == "of-play-v1" && am.Payments, "admin init key");
                Check(ds.GetMembership(admin).IsAdmin, "admin flag");
                report.Add("PASS: admin grant/revoke by email (case-insensitive), unknown email and input errors, launch-key init admin-only");
            }
        }

        /// <summary>
        /// Runs the action and returns the AuthException it throws, so callers can inspect Code,
        /// Status and Message. Any other exception type passes straight through, and returning
        /// normally is itself a failure with the usual "FAILED:" prefix.
        /// </summary>
        static AuthException Expect(Action a) {
            try { a(); } catch (AuthException ex) { return ex; }
            throw new Exception("FAILED: expected AuthException");
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick a free loopback port. The port is read and the
        /// listener stopped, leaving the number free for the caller to use.
        /// </summary>
        static int FreePort() {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }
    }
}
