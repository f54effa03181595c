/*
 * Reads live status from a local bridge over TCP on a background thread and feeds each
 * newline-ended line to Live.Apply. While the bridge reports a connected channel, report receives
 * a copy of the state at once and then every ReportSeconds. end is called when a live that was
 * reported stops, drops or outlives the game. Loop reconnects every RetrySeconds until Stop is
 * called or gameRunning returns false. The reported flag, passed by ref between Loop and
 * ReadSession, keeps end from firing unless a report succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ObvoRia
{
    /// <summary>
    /// อ่านสถานะไลฟ์จากบริดจ์บนเครื่อง (JSON บรรทัดละ event ผ่าน TCP) — ต่อใหม่เองไปเรื่อย ๆ จนกว่าเกมจะปิด
    /// </summary>
    public class LiveWatcher
    {
        private readonly Func<bool> gameRunning;
        private readonly Action<BridgeLive> report;
        private readonly Action end;
        private readonly int port;
        /// <summary>
        /// Volatile so the worker thread sees Stop without locking.
        /// </summary>
        private volatile bool stop;
        private Thread thread;

        /// <summary>ส่ง heartbeat ซ้ำทุกกี่วินาที</summary>
        public int ReportSeconds = 45;

        /// <summary>เว้นกี่วิก่อนต่อใหม่ตอนต่อไม่ได้/ขาดช่วง</summary>
        public int RetrySeconds = 5;

        /// <summary>
        /// The worker replaces this object on disconnect, so readers on other threads may hold an
        /// old instance; report receives copies instead.
        /// </summary>
        public BridgeLive State = new BridgeLive();

        public LiveWatcher(Func<bool> gameRunning, Action<BridgeLive> report, Action end, int port = Live.BridgePort)
        {
            this.gameRunning = gameRunning;
            this.report = report;
            this.end = end;
            this.port = port;
        }

        public void Start()
        {
            // A background thread does not keep the process alive.
            thread = new Thread(Loop) { IsBackground = true, Name = "ObvoRia live watcher" };
            thread.Start();
        }

        /// <summary>
        /// Only sets the flag; the worker notices within about 1.5 s (connect wait, 1 s read
        /// timeout or a 100 ms sleep step). Use Join to wait for it.
        /// </summary>
        public void Stop() { stop = true; }

        /// <summary>
        /// True when Start was never called.
        /// </summary>
        public bool Join(int ms) { return thread == null || thread.Join(ms); }

        private void Loop()
        {
            bool reported = false;
            try
            {
                while (!stop && gameRunning())
                {
                    // False means the connect failed and ReadSession already slept, so continue
                    // skips the second wait; reported is already false then.
                    try { if (!ReadSession(ref reported)) continue; }
                    catch (SocketException) { /* ต่อไม่ได้ — บริดจ์ยังไม่ทำงาน */ }
                    catch (IOException) { /* หลุดกลางคัน */ }
                    catch (ObjectDisposedException) { }

                    // หลุดระหว่างไลฟ์ → ล้างสถานะและแจ้งจบไลฟ์ทันที
                    if (State.Connected) { State = new BridgeLive(); }
                    if (reported) { safeEnd(); reported = false; }
                    if (!stop && gameRunning()) sleepSeconds(RetrySeconds);
                }
            }
            finally
            {
                // Runs even if gameRunning throws, so a reported live still gets its end.
                if (reported) safeEnd(); // เกมปิดระหว่างไลฟ์ → แจ้งจบ
            }
        }

        private void safeEnd()
        {
            try { end(); } catch (Exception) { }
        }

        private void sleepSeconds(int seconds)
        {
            // Sleeps in 100 ms steps so Stop cuts the wait short; 5 seconds is 50 steps.
            for (int i = 0; i < seconds * 10 && !stop; i++) Thread.Sleep(100);
        }

        /// <summary>ต่อบริดจ์รอบเดียว — จบ (อ่านจน EOF / ขาด / เกมปิด) จึงคืน; ต่อไม่ได้ → false</summary>
        private bool ReadSession(ref bool reported)
        {
            using (var client = new TcpClient())
            {
                var ar = client.BeginConnect("127.0.0.1", port, null, null);
                // Waits at most 1.5 s for the bridge to accept.
                if (!ar.AsyncWaitHandle.WaitOne(1500) || !client.Connected)
                {
                    sleepSeconds(RetrySeconds); // บริดจ์ยังไม่พร้อม — ลองใหม่เบา ๆ
                    return false;
                }
                client.EndConnect(ar);
                var stream = client.GetStream();
                // A timeout throws IOException, which is caught below while still connected, so
                // heartbeats and the stop check run even without data.
                stream.ReadTimeout = 1000; // ให้ loop เช็ก stop/gameRunning + จับ heartbeat ได้
                var buf = new byte[8192];
                var line = new List<byte>();
                var lastReport = DateTime.MinValue;
                while (!stop && gameRunning())
                {
                    int n = 0;
                    // Zero bytes means the bridge closed the connection.
                    try { n = stream.Read(buf, 0, buf.Length); if (n == 0) break; }
                    catch (IOException) { if (!client.Connected) break; }

                    for (int i = 0; i < n; i++)
                    {
                        // Bytes are gathered until a newline (10) and decoded together, so a UTF-8
                        // character split across two reads still decodes correctly.
                        if (buf[i] == 10)
                        {
                            var text = Encoding.UTF8.GetString(line.ToArray());
                            line.Clear();
                            var before = State.Connected;
                            if (Live.Apply(State, text))
                            {
                                // MinValue forces a report at the check below, in this same pass.
                                if (State.Connected) lastReport = DateTime.MinValue; // สภาพเปลี่ยน → ประกาศทันที
                                else if (before && reported) { safeEnd(); reported = false; }
                            }
                        }
                        else if (line.Count < 65536) line.Add(buf[i]);
                        else line.Clear(); // บรรทัดยาวผิดปกติ — ทิ้ง กันกิน RAM
                    }

                    // With ReportSeconds 45, reports go out at connect and then every 45 s,
                    // checked after each read or 1 s timeout.
                    if (State.Connected && (DateTime.UtcNow - lastReport).TotalSeconds >= ReportSeconds)
                    {
                        lastReport = DateTime.UtcNow;
                        // If report throws, reported stays as it was and the next try waits
                        // ReportSeconds, because lastReport is already updated.
                        try { report(Copy(State)); reported = true; }
                        catch (Exception) { }
                    }
                }
            }
            return true;
        }

        private static BridgeLive Copy(BridgeLive b)
        {
            // A snapshot, so the receiver is not affected when the worker later changes State.
            return new BridgeLive { Connected = b.Connected, Tiktok = b.Tiktok, Nickname = b.Nickname, Avatar = b.Avatar, Viewers = b.Viewers };
        }
    }
}
