/*
 * Keeps the benchmark results of each device as one JSON line per run in bench.jsonl in the
 * settings folder, and answers from the newest line of a device: which protocol is fastest for
 * big files (MB/s) or for many small ones (files/s), the ranking for protocol failover, the text
 * of the device list's "实测/选用" column, and whether the results are recent enough to skip an
 * automatic benchmark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace LanTransfer
{
    public static class BenchStore
    {
        /// <summary>Results younger than this are reused instead of benchmarking on connect.</summary>
        static readonly TimeSpan FreshFor = TimeSpan.FromDays(7);
        static readonly object fileLock = new object();

        class Record
        {
            public string Ip = "";
            public string Time = "";
            public List<BenchResult> Results = new List<BenchResult>();
        }

        static string FilePath { get { return Path.Combine(Cfg.Dir, "bench.jsonl"); } }

        public static void Save(string ip, List<BenchResult> results)
        {
            Record rec = new Record { Ip = ip ?? "", Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), Results = results };
            try
            {
                lock (fileLock) File.AppendAllText(FilePath, new JavaScriptSerializer().Serialize(rec) + "\r\n", Encoding.UTF8);
            }
            catch (Exception ex) { MainForm.Trace("bench:save-error " + ex.Message); }
        }

        /// <summary>The newest record of this IP, or null; unreadable lines are skipped.</summary>
        static Record Latest(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return null;
            string[] lines;
            try
            {
                lock (fileLock)
                {
                    if (!File.Exists(FilePath)) return null;
                    lines = File.ReadAllLines(FilePath, Encoding.UTF8);
                }
            }
            catch { return null; }
            JavaScriptSerializer js = new JavaScriptSerializer();
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                try
                {
                    Record r = js.Deserialize<Record>(lines[i]);
                    if (r != null && string.Equals(r.Ip, ip, StringComparison.OrdinalIgnoreCase)) return r;
                }
                catch { }
            }
            return null;
        }

        public static bool IsCurrent(string ip)
        {
            Record r = Latest(ip);
            DateTime t;
            return r != null && DateTime.TryParseExact(r.Time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
                && DateTime.Now - t < FreshFor;
        }

        /// <summary>
        /// Names of the protocols that passed, fastest first, limited to those in the pool when one
        /// is given; small-file speed decides when the batch is mostly small files.
        /// </summary>
        public static List<string> RankedProtocols(string ip, List<ITransport> pool, bool manySmall)
        {
            List<BenchResult> ok = new List<BenchResult>();
            Record r = Latest(ip);
            if (r != null && r.Results != null)
                foreach (BenchResult b in r.Results)
                    if (b.Ok && (pool == null || pool.Exists(t => t.Name == b.Protocol))) ok.Add(b);
            ok.Sort((a, b) => manySmall ? b.Small.CompareTo(a.Small) : b.Big.CompareTo(a.Big));
            return ok.ConvertAll(b => b.Protocol);
        }

        public static string BestProtocol(string ip, List<ITransport> pool, bool manySmall)
        {
            List<string> ranked = RankedProtocols(ip, pool, manySmall);
            return ranked.Count > 0 ? ranked[0] : null;
        }

        public static string RecommendText(Device d)
        {
            Record r = d == null ? null : Latest(d.Ip);
            if (r == null || r.Results == null || r.Results.Count == 0) return "未测速";
            List<string> ranked = RankedProtocols(d.Ip, null, false);
            if (ranked.Count == 0) return "均不可用";
            BenchResult best = r.Results.Find(b => b.Ok && b.Protocol == ranked[0]);
            return string.Format("{0} · {1:0.0} MB/s", best.Protocol, best.Big);
        }
    }
}
