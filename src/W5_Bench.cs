/*
 * Measures one transport's speed in three phases, all inside a scratch directory "_ltspeed" under
 * its root: one large upload in MB/s, many small uploads in files/s, and the average time of one
 * Stat call in ms. Each phase deletes its test files and ignores delete errors. Any exception ends
 * the run early and is reported through the result instead of being thrown.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace LanTransfer
{
    public static class Bench
    {
        public static BenchResult Run(ITransport t, int bigMB, int smallCount, int smallKB, Action<string> log)
        {
            BenchResult r = new BenchResult();
            r.Protocol = t.Name;
            string prefix = "_ltspeed";
            try
            {
                t.Connect();
                try { t.MkDir(prefix); } catch { }
                // One fixed-seed 1 MiB buffer is written bigMB times. The rate is bigMB divided by
                // elapsed seconds, with 0.001 s as the floor, so 100 MB in 4 s gives 25.00 MB/s.
                // Timing includes disposing the stream, which commits FTP and WebDAV uploads.
                byte[] big = new byte[1024 * 1024];
                new Random(7).NextBytes(big);
                string bigRel = prefix + "/bench_big.bin";
                Stopwatch sw = Stopwatch.StartNew();
                using (Stream s = t.OpenWrite(bigRel, 0))
                {
                    for (int i = 0; i < bigMB; i++) s.Write(big, 0, big.Length);
                }
                sw.Stop();
                r.Big = bigMB / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                if (log != null) log(string.Format("    {0} 大文件：{1} MB 用时 {2:0.0}s → {3:0.00} MB/s", r.Protocol, bigMB, sw.Elapsed.TotalSeconds, r.Big));
                try { t.Delete(bigRel); } catch { }

                // Each file is opened, written and committed on its own, so this phase mostly
                // measures per-file overhead. 200 files in 8 s gives 25.0 files/s.
                byte[] small = new byte[smallKB * 1024];
                new Random(9).NextBytes(small);
                sw = Stopwatch.StartNew();
                for (int i = 0; i < smallCount; i++)
                {
                    using (Stream s = t.OpenWrite(prefix + "/s" + i + ".bin", 0)) s.Write(small, 0, small.Length);
                }
                sw.Stop();
                r.Small = smallCount / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                if (log != null) log(string.Format("    {0} 小文件：{1} 个 × {2}KB 用时 {3:0.0}s → {4:0.0} 个/s", r.Protocol, smallCount, smallKB, sw.Elapsed.TotalSeconds, r.Small));
                for (int i = 0; i < smallCount; i++) { try { t.Delete(prefix + "/s" + i + ".bin"); } catch { } }

                // 元数据往返
                sw = Stopwatch.StartNew();
                // Stat is called on the scratch directory, and its result is ignored; only the
                // round-trip time counts, averaged over 10 calls.
                for (int i = 0; i < 10; i++) t.Stat(prefix);
                sw.Stop();
                r.StatMs = sw.Elapsed.TotalMilliseconds / 10.0;
                if (log != null) log(string.Format("    {0} 元数据往返：{1:0} ms", r.Protocol, r.StatMs));
                r.Ok = true;
            }
            catch (Exception e)
            {
                r.Ok = false;
                r.Error = e.Message;
                if (log != null) log(string.Format("    {0} 测速失败：{1}", r.Protocol, e.Message));
            }
            return r;
        }
    }
}

namespace LanTransfer
{
    /// <summary>
    /// Error starts empty rather than null, so it can be read without a null check.
    /// </summary>
    public class CopyOutcome
    {
        public bool Ok;
        public bool Skipped;
        public bool Canceled;
        public long Bytes;
        public string Error = "";
    }
}
