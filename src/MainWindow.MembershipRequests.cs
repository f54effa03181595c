/*
 * Runs membership work off the UI thread: loading the signed-in user's status, creating a QR
 * payment and polling it to an end, cancelling a pending payment, and admin grant or revoke by
 * email. Each async void method copies user.Session and downloads into locals before awaiting, so
 * its background calls keep using the values it started with. LoadMembership fills the shared
 * membership, membershipError and membershipFor fields. RunPayment and the payment dialog share a
 * PayUi whose Closed and Done flags end the polling loop.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ObvoRia
{
    /// <summary>Membership requests: status, QR payment, admin grant and revoke.</summary>
    public partial class MainWindow : Window
    {
        // --- member UI ---
        async void LoadMembership()
        {
            // membershipLoading is the only guard against overlapping loads; a call made while one
            // is in flight or while offline does nothing.
            if (membershipLoading || !DownloadsOnline)
                return;
            membershipLoading = true;
            membershipError = null;
            // The session, client and user id are captured now so the result can be matched to the
            // user who asked for it.
            var s = user.Session;
            var ds = downloads;
            var owner = s.UserId;
            MembershipInfo mi = null;
            string error = null;
            try { mi = await System.Threading.Tasks.Task.Run(() => ds.GetMembership(s)); }
            catch (AuthException ae) { error = ae.Message; }
            catch (Exception ex) { error = "ตรวจสถานะสมาชิกไม่สำเร็จ: " + ex.Message; }
            finally
            {
                // Reset in finally so the flag is cleared on every path and the next call is not
                // blocked.
                membershipLoading = false;
            }
            // If the user signed out or changed during the await, the result is dropped and the
            // cached fields are left untouched.
            if (user.Session == null || user.Session.UserId != owner) return;
            membership = mi;
            membershipError = error;
            // membershipFor records which user id the cached status belongs to.
            membershipFor = owner;
            if (page == "ดาวน์โหลด" || page == "การตั้งค่า" || page == "ร้านค้า") Render();
        }

        // --- payment (QR PromptPay) ---

        // create the QR in the background, then poll until paid / failed / expired / closed
        async void RunPayment(PayUi ui)
        {
            var s = user.Session;
            var ds = downloads;
            string plan = ui.Plan;
            // ui.Start is set only on success; every failure returns, so later lines never read a
            // null Start.
            try { PaymentStart start = await System.Threading.Tasks.Task.Run(() => ds.StartPayment(s, plan)); ui.Start = start; }
            catch (AuthException ex) { ui.Status.Text = ex.Message; ui.Status.Foreground = Ui.ErrorText; return; }
            catch (Exception ex) { ui.Status.Text = "สร้าง QR ไม่สำเร็จ: " + ex.Message; ui.Status.Foreground = Ui.ErrorText; return; }
            // If the dialog closed while the QR was being created, the new payment is cancelled at
            // once and nothing is shown.
            if (ui.Closed) { CancelPayment(ui.Start.PaymentId); return; }
            if (ui.Start.QrPng != null)
            {
                // An image that fails to decode leaves no QR, and the status text then points to
                // the browser button instead.
                try { ui.Qr.Source = PngImage(ui.Start.QrPng); }
                catch (Exception) { ui.Qr.Source = null; }
            }
            if (ui.Start.HostedUrl != "") ui.OpenWeb.Visibility = Visibility.Visible;
            if (ui.Start.Test) ui.TestNote.Visibility = Visibility.Visible;
            // The amount arrives in satang and is divided by 100m for baht, e.g. 9900 becomes
            // 99.00 before Money formats it.
            string amt = Money(ui.Start.AmountSatang / 100m);
            if (ui.Start.AmountSatang <= 0)
            {
                ui.Status.Text = "เซิร์ฟเวอร์ไม่ได้ส่งยอดชำระมา ลองใหม่ภายหลัง"; ui.Status.Foreground = Ui.ErrorText; return;
            }
            ui.Status.Text = ui.Qr.Source != null ? "สแกนเพื่อชำระ " + amt + " • รอการยืนยัน…" : "กด เปิด QR ในเบราว์เซอร์ เพื่อสแกนชำระ " + amt;

            // Counts consecutive failed status calls; any successful call resets it.
            int misses = 0;
            while (!ui.Closed && !ui.Done)
            {
                TimeSpan left = ui.Start.ExpiresUtc - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    ui.Countdown.Text = "";
                    ui.Qr.Opacity = 0.2;
                    // free-up the attempt — no-op if it somehow already succeeded
                    PaymentResult final = null;
                    // Cancel errors are swallowed; if the cancel reports success, the payment
                    // completed at the last moment and is handled as paid.
                    try { final = await System.Threading.Tasks.Task.Run(() => ds.CancelPayment(s, ui.Start.PaymentId)); }
                    catch (Exception) { }
                    ui.Done = true;
                    if (final != null && final.Succeeded) OnPaid(ui, final);
                    else ui.Status.Text = "QR หมดเวลาแล้ว • ปิดหน้านี้แล้วกดสมัครใหม่";
                    return;
                }
                // Example: 4 min 5 s left gives TotalMinutes 4.08, shown as "4", and Seconds 5
                // padded to "05", so "4:05".
                ui.Countdown.Text = "QR หมดเวลาใน " + ((int)left.TotalMinutes).ToString(CultureInfo.InvariantCulture)
                    + ":" + left.Seconds.ToString("00", CultureInfo.InvariantCulture);

                await System.Threading.Tasks.Task.Delay(payPollMs);
                // Closed is checked again because the dialog may have closed during the delay.
                if (ui.Closed) break;

                try
                {
                    // A result that is neither Succeeded nor Failed means still pending, so the
                    // loop continues.
                    PaymentResult st = await System.Threading.Tasks.Task.Run(() => ds.PaymentStatus(s, ui.Start.PaymentId));
                    misses = 0;
                    if (ui.Closed) break;
                    if (st.Succeeded) { ui.Done = true; OnPaid(ui, st); return; }
                    if (st.Failed)
                    {
                        ui.Done = true;
                        ui.Qr.Opacity = 0.2;
                        ui.Countdown.Text = "";
                        ui.Status.Text = "การชำระเงินไม่สำเร็จหรือถูกยกเลิก • ปิดหน้านี้แล้วกดสมัครใหม่";
                        ui.Status.Foreground = Ui.ErrorText; return;
                    }
                    // still pending: keep waiting
                }
                catch (Exception ex)
                {
                    // Only a session-invalid auth error stops polling; any other error counts as a
                    // miss and polling continues.
                    if (ex is AuthException && ((AuthException)ex).SessionInvalid) { ui.Status.Text = ex.Message; ui.Status.Foreground = Ui.ErrorText; return; }
                    misses++;
                    // From the third consecutive miss the status shows a connection message, but
                    // the loop keeps polling until expiry or close.
                    if (misses >= 3) ui.Status.Text = "ยังติดต่อเซิร์ฟเวอร์ไม่ได้ • ถ้าจ่ายแล้วไม่ต้องจ่ายซ้ำ ระบบจะตรวจต่อให้";
                }
            }
        }

        // cancel a payment that is still pending (best effort)
        async void CancelPayment(string paymentId)
        {
            var s = user.Session;
            var ds = downloads;
            if (s == null || ds == null) return;
            try
            {
                PaymentResult r = await System.Threading.Tasks.Task.Run(() => ds.CancelPayment(s, paymentId));
                // A cancel can still report success when payment landed first; that case is
                // announced as paid and membership is refreshed.
                if (r.Succeeded)
                {
                    Notify("ชำระเงินสำเร็จ • สมาชิกใช้งานได้แล้ว");
                    RefreshMembership();
                }
                else Notify("ยกเลิก QR ที่ยังไม่ได้ชำระแล้ว");
            }
            catch (Exception) { }
        }

        // --- admin ---
        async void AdminGrant(string email, string daysText, string note)
        {
            email = (email ?? "").Trim();
            int d;
            // Days must parse as an invariant-culture integer from 1 to 366 after trimming, e.g.
            // "30" passes while "0" or "400" alerts before any confirmation.
            if (!int.TryParse((daysText ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out d) || d < 1 || d > 366) { Alert("จำนวนวันต้องเป็นตัวเลข 1–366"); return; }
            if (!Confirm("มอบสมาชิก " + d + " วัน ให้ " + email + "?")) return;
            var s = user.Session;
            var ds = downloads;
            Notify("กำลังมอบสมาชิก…");
            try
            {
                // The returned end date may be null; it is formatted through a temporary
                // MembershipInfo's UntilText.
                DateTime? until = await System.Threading.Tasks.Task.Run(() => ds.GrantMembership(s, email, d, note));
                // StatusText replaces the in-progress notice on success and on both failure paths.
                Notify(StatusText());
                Alert("มอบสมาชิกให้ " + email + " แล้ว • ใช้ได้ถึง " + new MembershipInfo { Until = until }.UntilText);
            }
            catch (AuthException ex) { Notify(StatusText()); Alert(ex.Message); }
            catch (Exception ex) { Notify(StatusText()); Alert("มอบสมาชิกไม่สำเร็จ: " + ex.Message); }
        }
        /// <summary>
        /// Follows the same confirm, notify, background call and alert order as AdminGrant, without
        /// a day count.
        /// </summary>
        async void AdminRevoke(string email, string note)
        {
            email = (email ?? "").Trim();
            if (!Confirm("ยกเลิกสมาชิกของ " + email + " ทันที?")) return;
            var s = user.Session;
            var ds = downloads;
            Notify("กำลังยกเลิกสมาชิก…");
            try
            {
                await System.Threading.Tasks.Task.Run(() => ds.RevokeMembership(s, email, note));
                Notify(StatusText());
                Alert("ยกเลิกสมาชิกของ " + email + " แล้ว");
            }
            catch (AuthException ex) { Notify(StatusText()); Alert(ex.Message); }
            catch (Exception ex) { Notify(StatusText()); Alert("ยกเลิกสมาชิกไม่สำเร็จ: " + ex.Message); }
        }

    }
}
