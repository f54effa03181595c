using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObvoRia
{
public class MembershipInfo
{
    // A membership is sold TWO ways (monthly and yearly), and the server is the
    // only authority on both. The client just displays what the server charged
    // (Until) and the prices it quoted.
    public bool IsMember { get; set; }
    public bool IsAdmin { get; set; }
    public DateTime? Until { get; set; }    // null = no paid membership
    public int PriceSatang { get; set; } = 19900;
    public int Days { get; set; } = 30;
    public int YearlyPriceSatang { get; set; } = 199000;
    public int YearlyDays { get; set; } = 365;

    /// <summary>
    /// Amounts with stray satang, or under ฿1,000, get two decimals; whole larger amounts drop
    /// them. For example, 199000 gives "฿1,990", 19900 gives "฿199.00" and 150050 gives
    /// "฿1,500.50".
    /// </summary>
    public static string Baht(int satang)
    {
        string s = (satang % 100 != 0 || satang < 100000) ? "N2" : "N0";
        return "฿" + (satang / 100m).ToString(s, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Unlike Baht, this always shows two decimals, so 19900 gives "฿199.00".
    /// </summary>
    public string PriceText { get { return "฿" + (PriceSatang / 100m).ToString("N2", CultureInfo.InvariantCulture); } }
    public string YearlyPriceText { get { return Baht(YearlyPriceSatang); } }
    /// <summary>
    /// This is what twelve monthly payments cost over one yearly payment, floored at zero. With the
    /// defaults, 19900×12 − 199000 = 39800 satang, or ฿398.
    /// </summary>
    public int YearlySavingSatang { get { return Math.Max(0, PriceSatang * 12 - YearlyPriceSatang); } }
    public string UntilText
    {
        // Until is universal time, so it is shown in local time with Thai culture, whose default
        // calendar prints the Buddhist-era year.
        get { return Until.HasValue ? Until.Value.ToLocalTime().ToString("d MMM yyyy HH:mm", new CultureInfo("th-TH")) : "-"; }
    }
}

// A hosted (Hitpay) QR payment in flight: the hosted page (HostedUrl) and the
// QR image (QrPng) with the data it encodes (QrData).
public class PaymentStart
{
    public string PaymentId { get; set; }
    public byte[] QrPng { get; set; }
    public string QrData { get; set; }
    public string HostedUrl { get; set; }
    public DateTime ExpiresUtc { get; set; }
    public int AmountSatang { get; set; }
    public int Days { get; set; }
    public string Plan { get; set; }
    public bool Test { get; set; }
}

public class PaymentResult
{
    public string Status { get; set; }   // WAITING | SUCCEEDED | FAILED
    public DateTime? Until { get; set; } // set once SUCCEEDED
    /// <summary>
    /// The match is exact and case-sensitive; any other status, including null, is neither
    /// succeeded nor failed.
    /// </summary>
    public bool Succeeded { get { return Status == "SUCCEEDED"; } }
    public bool Failed { get { return Status == "FAILED"; } }
}

public class LaunchKeyInfo
{
    public string Kid { get; set; }
    public string X { get; set; }        // base64url Ed25519 public key
    public bool Payments { get; set; }   // online payment is switched on
}

public static class Membership
{
    // Command-line prefix of the launch ticket — NOT a login session, only the
    // right to open a hosted payment.
    public const string TicketArg = "--obvoria-ticket=";

    /// <summary>
    /// Only the text "true", in any letter case, reads as true.
    /// </summary>
    internal static bool Bool(Dictionary<string, object> d, string k)
    {
        return string.Equals(OnlineConfig.Str(d, k), "true", StringComparison.OrdinalIgnoreCase);
    }
    internal static DateTime? Time(string v)
    {
        // Blank or unparseable text yields null instead of throwing.
        if (string.IsNullOrWhiteSpace(v)) return null;
        DateTime t;
        // Stored in universal time; text without a zone is read as universal.
        return DateTime.TryParse(v, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)
            ? (DateTime?)DateTime.SpecifyKind(t, DateTimeKind.Utc) : null;
    }
    // Turn the server's terse reasons into Thai the administrator can act on.
    internal static AuthException Friendly(AuthException e)
    {
        // The downloads setup code is reported to the user as missing membership setup.
        if (e.Code == "downloads_setup_missing")
            return new AuthException("membership_setup_missing", "ยังไม่ได้ตั้งค่าระบบสมาชิกบน Supabase ผู้ดูแลต้องรัน Online/supabase-membership.sql", false, e.Status);
        if (e.Message.Contains("no_such_user")) return new AuthException("no_such_user", "ไม่พบบัญชีที่ใช้อีเมลนี้", false, e.Status);
        if (e.Message.Contains("bad_days")) return new AuthException("bad_days", "จำนวนวันต้องอยู่ระหว่าง 1–366", false, e.Status);
        // The server read the session as someone who is NOT an admin.
        if (e.Code == "permission_denied" || e.Message.Contains("not_admin")) return new AuthException("not_admin", "เฉพาะบัญชีแอดมิน", false, e.Status);
        // Anything unmatched passes through unchanged, with its own code and message.
        return e;
    }

    // A payment id is "pi_" + base62. Anything else is rejected before it
    // is placed in a request path.
    public static readonly Regex PaymentIdRe = new Regex(@"^pi_[A-Za-z0-9]{8,96}$");

    // A ticket is two base64url runs joined by a dot — long enough to be unique,
    // restricted to characters that can never split a command line.
    public static readonly Regex TicketRe = new Regex(@"^[A-Za-z0-9_-]{16,3000}\.[A-Za-z0-9_-]{40,200}$");

    // Same shape check the server applies. Cheap, and lets the UI explain "รูปแบบไม่ถูกต้อง"
    // immediately instead of waiting a round trip.
    public static readonly Regex EmailRe = new Regex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$");
}
}
