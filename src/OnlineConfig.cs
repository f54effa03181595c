/*
 * Reads and checks the online configuration. Load parses a JSON file, and FromValues takes raw
 * strings. Both trim the values and record a Problem for the project URL and key, plus a separate
 * DownloadProblem for the optional download address, instead of throwing. Usable and
 * DownloadsUsable combine these checks. Net turns on TLS 1.2 and gives Unix time, AuthSession
 * holds a signed-in user's tokens and profile, and AuthException decides whether a failure
 * invalidates the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace ObvoRia {
  public static class Net {
    public static void EnableModernTls() {
      // The |= adds TLS 1.2 without removing protocols already enabled, and an unsupported value
      // is ignored so startup continues. With Expect100Continue off, a request body is sent
      // without waiting for a 100 reply.
      try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (NotSupportedException) { }
      ServicePointManager.Expect100Continue = false;
    }
    public static long UnixNow() {
      // Whole seconds since the 1970 UTC epoch; the cast truncates, so 90.9 seconds gives 90.
      return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }
  }

  public class OnlineConfig {
    public string SupabaseUrl { get; private set; }
    public string PublishableKey { get; private set; }
    public string DownloadUrl { get; private set; }
    public string DownloadProblem { get; private set; }
    public bool DownloadsUsable { get { return Usable && !String.IsNullOrEmpty(DownloadUrl) && DownloadProblem == null; } }
    public string FilePath { get; private set; }
    public bool Exists { get; private set; }
    public string Problem { get; private set; }
    public bool Usable { get { return Exists && Problem == null; } }
    public string Host { get { try { return new Uri(SupabaseUrl).Host; } catch { return ""; } } }

    public static string DefaultPath(string baseDir) {
      return System.IO.Path.Combine(baseDir, "Config", "online.json");
    }

    public static OnlineConfig Load(string file) {
      // Values start as empty strings, never null. A missing file returns with Exists false and no
      // Problem, so Usable is false without any message.
      var c = new OnlineConfig { FilePath = file, SupabaseUrl = "", PublishableKey = "", DownloadUrl = "" };
      if (!File.Exists(file)) return c;
      c.Exists = true;
      try {
        var o = Storage.Json.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
        if (o == null) { c.Problem = "Config/online.json ต้องเป็น JSON object"; return c; }
        c.SupabaseUrl     = Str(o, "SupabaseUrl").Trim().TrimEnd('/');
        c.PublishableKey  = Str(o, "PublishableKey").Trim();
        c.Problem         = Validate(c.SupabaseUrl, c.PublishableKey);
        c.DownloadUrl     = Str(o, "DownloadUrl").Trim().TrimEnd('/');
        // DownloadProblem is kept apart from Problem, so a bad DownloadUrl turns off only
        // downloads. Any exception, such as malformed JSON, becomes Problem.
        c.DownloadProblem = ValidateDownloadUrl(c.DownloadUrl);
      } catch (Exception e) { c.Problem = "อ่าน Config/online.json ไม่ได้: " + e.Message; }
      return c;
    }

    public static OnlineConfig FromValues(string url, string key, string downloadUrl = null) {
      var c = new OnlineConfig { FilePath = "", Exists = true,
                                 SupabaseUrl = (url ?? "").Trim().TrimEnd('/'),
                                 PublishableKey = (key ?? "").Trim(),
                                 DownloadUrl = (downloadUrl ?? "").Trim().TrimEnd('/') };
      c.Problem = Validate(c.SupabaseUrl, c.PublishableKey);
      c.DownloadProblem = ValidateDownloadUrl(c.DownloadUrl);
      return c;
    }

    public static string ValidateDownloadUrl(string url) {
      // An empty DownloadUrl is valid and means downloads are off, because DownloadsUsable then
      // fails on the empty string with no message.
      if (String.IsNullOrEmpty(url)) return null;
      if (url.IndexOf("YOUR", StringComparison.OrdinalIgnoreCase) >= 0)
        return "DownloadUrl ใน Config/online.json ยังเป็นค่าตัวอย่าง ให้ใส่ที่อยู่ Worker ของร้าน หรือลบบรรทัดนี้ออก";
      Uri u;
      if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return "DownloadUrl ไม่ใช่ URL ที่ถูกต้อง";
      if (u.Scheme != Uri.UriSchemeHttps && !(u.IsLoopback && u.Scheme == Uri.UriSchemeHttp))
        return "DownloadUrl ต้องขึ้นต้นด้วย https://";
      if (u.AbsolutePath != "/" || !String.IsNullOrEmpty(u.Query)) return "DownloadUrl ใส่เฉพาะที่อยู่ Worker (ไม่ต้องมี path)";
      return null;
    }

    public static string Validate(string url, string key) {
      if (String.IsNullOrWhiteSpace(url) || String.IsNullOrWhiteSpace(key))
        return "ยังไม่ได้ใส่ SupabaseUrl หรือ PublishableKey ใน Config/online.json";
      if (url.IndexOf("YOUR", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("YOUR", StringComparison.OrdinalIgnoreCase) >= 0)
        return "Config/online.json ยังเป็นค่าตัวอย่าง ให้ใส่ Project URL และ publishable key จริง";
      Uri u;
      if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return "SupabaseUrl ไม่ใช่ URL ที่ถูกต้อง (ตัวอย่าง https://abcd1234.supabase.co)";
      var loop = u.IsLoopback;
      if (u.Scheme != Uri.UriSchemeHttps && !(loop && u.Scheme == Uri.UriSchemeHttp)) return "SupabaseUrl ต้องขึ้นต้นด้วย https://";
      if (u.AbsolutePath != "/" || !String.IsNullOrEmpty(u.Query)) return "ใส่เฉพาะ Project URL เช่น https://abcd1234.supabase.co (ไม่ต้องมี /auth/v1 หรือ /rest/v1)";
      // Secret keys are rejected in two ways: by their prefix, and by decoding a JWT-style key and
      // reading its role claim.
      if (key.StartsWith("sb_secret_", StringComparison.OrdinalIgnoreCase)) return "ห้ามใส่ secret key ในโปรแกรมที่แจกผู้ใช้ ให้ใช้ publishable key (sb_publishable_...) หรือ anon key";
      if (JwtRole(key) == "service_role") return "ห้ามใส่ service_role key ในโปรแกรมที่แจกผู้ใช้ ให้ใช้ publishable key หรือ anon key";
      if (key.Any(char.IsWhiteSpace)) return "PublishableKey มีช่องว่างปนอยู่";
      return null;
    }
    /// <summary>
    /// Returns null unless there are exactly three dot-separated parts and the middle one decodes
    /// to a JSON object. A missing role gives an empty string through Str. The signature is not
    /// checked.
    /// </summary>
    public static string JwtRole(string token) {
      var parts = (token ?? "").Split('.');
      if (parts.Length != 3) return null;
      try { var o = Storage.Json.DeserializeObject(Encoding.UTF8.GetString(Base64Url(parts[1]))) as Dictionary<string, object>; return o == null ? null : Str(o, "role"); } catch { return null; }
    }
    public static byte[] Base64Url(string s) {
      // Maps the URL-safe alphabet back to standard Base64 and pads to a multiple of four, so a
      // 10-character segment gets two '=' to make 12. Invalid input throws FormatException, which
      // JwtRole catches.
      s = s.Replace('-', '+').Replace('_', '/'); while (s.Length % 4 != 0) s += "="; return Convert.FromBase64String(s);
    }

    /// <summary>
    /// A null dictionary, a missing key or a null value gives an empty string. Other values are
    /// converted with the invariant culture.
    /// </summary>
    internal static string Str(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }
  }

  public class AuthSession {
    public string UserId { get; set; }
    public string Email { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public long ExpiresAt { get; set; }
    public string DisplayName { get; set; }
    public string AccountNo { get; set; }
    public string Role { get; set; }                   // 'user' | 'admin'
    public string ProjectUrl { get; set; }
    public string VerifiedAt { get; set; }

    public AuthSession() { UserId = ""; Email = ""; AccessToken = ""; RefreshToken = ""; DisplayName = ""; AccountNo = ""; Role = "user"; ProjectUrl = ""; VerifiedAt = ""; }
    public bool IsAdminRole() { return Role == "admin"; }
    public string ShownName() { return !String.IsNullOrWhiteSpace(DisplayName) ? DisplayName : (Email.Contains("@") ? Email.Substring(0, Email.IndexOf('@')) : "ผู้ใช้ ObvoRia"); }
  }

  public class AuthException : Exception {
    public string Code { get; private set; }
    public bool IsNetwork { get; private set; }
    public int Status { get; private set; }
    public AuthException(string code, string message, bool network, int status = 0) : base(message) { Code = code ?? ""; IsNetwork = network; Status = status; }
    /// <summary>
    /// Network failures never count as an invalid session. Otherwise, a 401 or 403 status or one of
    /// the listed token and session codes marks the session invalid.
    /// </summary>
    public bool SessionInvalid { get { return !IsNetwork && (Status == 401 || Status == 403 || new[] { "refresh_token_not_found", "refresh_token_already_used", "session_not_found", "session_expired", "bad_jwt", "user_not_found", "invalid_grant" }.Contains(Code)); } }
  }


  public class SignUpResult {
    public AuthSession Session { get; set; }
    public bool NeedsConfirmation { get; set; }
    public SignUpResult() { }
  }
}
