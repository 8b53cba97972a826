/*
 * The speed limit and pause switch shared by every copy stream of a run. Each stream calls Wait
 * after writing a block; Wait holds it while paused, and otherwise sleeps just long enough that
 * all streams together stay under Limit bytes per second. PerStreamFloor keeps one stream from
 * being slowed below that rate. Abort releases every waiting stream at once.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace LanTransfer
{
    public static class FlowControl
    {
        /// <summary>Bytes per second for all streams together; 0 = no limit.</summary>
        public static long Limit;
        /// <summary>Bytes per second that a single stream is never held below; 0 = none.</summary>
        public static long PerStreamFloor;
        public static volatile bool Paused;
        public static volatile bool Abort;

        static readonly object gate = new object();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static long sent;

        /// <summary>Limit in KB/s, as the advanced settings give it.</summary>
        public static int LimitKBps
        {
            get { return (int)(Limit / 1024); }
            set { Limit = Math.Max(0, value) * 1024L; }
        }

        public static void Reset()
        {
            lock (gate)
            {
                Limit = 0; PerStreamFloor = 0; Paused = false; Abort = false;
                sent = 0; clock.Restart();
            }
        }

        public static void Wait(int bytes)
        {
            while (Paused && !Abort) Thread.Sleep(100);
            long limit = Limit;
            if (limit <= 0 || Abort || bytes <= 0) return;
            double aheadMs;
            lock (gate)
            {
                sent += bytes;
                // Where the byte count says the clock should be, less where it is.
                aheadMs = sent * 1000.0 / limit - clock.Elapsed.TotalMilliseconds;
                // A stream that fell idle must not bank credit for a later burst.
                if (aheadMs < -1000) { sent = (long)(clock.Elapsed.TotalMilliseconds * limit / 1000.0); aheadMs = 0; }
            }
            long floor = PerStreamFloor;
            if (floor > 0) aheadMs = Math.Min(aheadMs, bytes * 1000.0 / floor);
            // Sleep in slices so Abort and pause still take effect within a tenth of a second.
            DateTime until = DateTime.UtcNow.AddMilliseconds(aheadMs);
            while (!Abort && DateTime.UtcNow < until) Thread.Sleep((int)Math.Max(1, Math.Min(100, (until - DateTime.UtcNow).TotalMilliseconds)));
        }
    }
}
