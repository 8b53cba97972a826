/*
 * Sends HTTP requests to a receiver on the local network. Url builds each address, Ping checks the
 * pairing code, MkDir creates a remote folder, and SendFile streams one file in a single POST.
 * Each call sends the code as a query value or a header, and returns success as a bool with a
 * message in error instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace LanTransfer
{
    /// <summary>上传端 HTTP 客户端（配对码 + 子路径）。</summary>
    public static class LanSender
    {
        /// <summary>
        /// Strips one pair of surrounding brackets and then brackets any host that contains a
        /// colon, so an IPv6 literal gets its URL form either way: "fe80::1" and "[fe80::1]" both
        /// become "[fe80::1]".
        /// </summary>
        public static string Url(string host, int port, string path)
        {
            string h = host.Trim();
            if (h.StartsWith("[") && h.EndsWith("]")) h = h.Substring(1, h.Length - 2);
            if (h.Contains(":")) h = "[" + h + "]";
            return "http://" + h + ":" + port + path;
        }

        public static bool Ping(string host, int port, string code, out string error)
        {
            error = "";
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(Url(host, port, "/ping?code=" + Uri.EscapeDataString(code)));
                // Clearing Proxy makes the request go straight to the receiver's address instead
                // of through a system proxy.
                req.Method = "GET"; req.Timeout = 4000; req.ReadWriteTimeout = 4000; req.Proxy = null;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var rs = resp.GetResponseStream())
                using (var sr = new StreamReader(rs, Encoding.UTF8))
                {
                    string body = sr.ReadToEnd();
                    // HttpWebRequest throws WebException for error statuses, so those reach the
                    // catch and report the exception message; the body is used only for success
                    // codes other than OK.
                    if (resp.StatusCode == HttpStatusCode.OK) return true;
                    error = body; return false;
                }
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        public static bool MkDir(string host, int port, string code, string rel, out string error)
        {
            error = "";
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(Url(host, port, "/mkdir"));
                req.Method = "POST"; req.ContentLength = 0; req.Timeout = 8000; req.ReadWriteTimeout = 8000; req.Proxy = null;
                req.Headers["X-LanExpress-Code"] = code;
                // The path is percent-escaped so that non-ASCII folder names can travel in a
                // header value.
                req.Headers["X-LanExpress-Path"] = Uri.EscapeDataString(rel);
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode == HttpStatusCode.OK) return true;
                    error = "HTTP " + (int)resp.StatusCode; return false;
                }
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        public static bool SendFile(string host, int port, string code, string localPath, string rel, Action<long> progress, Func<bool> canceled, Action<string> log, out string error)
        {
            error = "";
            try
            {
                var fi = new FileInfo(localPath);
                var req = (HttpWebRequest)WebRequest.Create(Url(host, port, "/upload"));
                req.Method = "POST";
                req.ContentType = "application/octet-stream";
                req.ContentLength = fi.Length;
                // With buffering off, the exact ContentLength set above is required, and bytes go
                // to the network as they are written instead of collecting in memory.
                req.AllowWriteStreamBuffering = false;
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                req.Proxy = null;
                // Skips the Expect: 100-continue handshake, so the body is sent without waiting
                // for the server's reply first.
                req.ServicePoint.Expect100Continue = false;
                req.Headers["X-LanExpress-Code"] = code;
                req.Headers["X-LanExpress-Path"] = Uri.EscapeDataString(rel);

                using (var rs = req.GetRequestStream())
                using (var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] buf = new byte[1 << 20]; // 1 MB
                    long total = 0;
                    while (true)
                    {
                        // Cancellation is checked before each chunk, so a stop takes effect within
                        // one 1 MB write.
                        if (canceled != null && canceled()) { error = "已取消"; return false; }
                        int n = fs.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        rs.Write(buf, 0, n);
                        total += n;
                        // Reports the running total, not the chunk size: a 2.5 MB file with full
                        // reads reports 1 MB, 2 MB, then 2.5 MB.
                        if (progress != null) progress(total);
                    }
                }
                // The reply is read only after the using block has closed the request stream.
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var rs = resp.GetResponseStream())
                using (var sr = new StreamReader(rs, Encoding.UTF8))
                {
                    string body = sr.ReadToEnd();
                    if (resp.StatusCode == HttpStatusCode.OK) return true;
                    error = body; return false;
                }
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }
    }
}

namespace LanTransfer
{
    /// <summary>
    /// One send to a receiver through LanSender: checks the pairing code, creates the folders,
    /// then uploads the files in order, holding to the FlowControl limit and reporting the bytes
    /// done so far. The first failure ends the send with its reason in LastError.
    /// </summary>
    public class ReceiverClient
    {
        readonly string host, code;
        readonly int port;
        readonly Action<string> log;
        /// <summary>(bytes done, bytes in all, seconds since the start)</summary>
        public Action<long, long, double> OnProgress;
        public string LastError = "";

        public ReceiverClient(string host, int port, string code, Action<string> log)
        { this.host = host; this.port = port; this.code = code; this.log = log; }

        public bool Send(List<string> files, List<string> rels, List<string> dirs, long total, Func<bool> canceled)
        {
            string err;
            Stopwatch sw = Stopwatch.StartNew();
            if (log != null) log("正在连接 " + host + ":" + port + " …");
            if (!LanSender.Ping(host, port, code, out err))
            {
                LastError = "连接失败：" + (err.Contains("403") ? "配对码不正确。" : NetError.Friendly(err));
                return false;
            }
            foreach (string dir in dirs)
            {
                if (canceled()) return false;
                if (!LanSender.MkDir(host, port, code, dir, out err)) { LastError = "建目录失败：" + dir + "（" + NetError.Friendly(err) + "）"; return false; }
            }
            long done = 0;
            for (int i = 0; i < files.Count; i++)
            {
                long before = done, last = 0;
                bool ok = LanSender.SendFile(host, port, code, files[i], rels[i], n =>
                {
                    FlowControl.Wait((int)(n - last));
                    last = n;
                    if (OnProgress != null) OnProgress(before + n, total, sw.Elapsed.TotalSeconds);
                }, canceled, log, out err);
                if (!ok) { LastError = "发送失败：" + rels[i] + "（" + NetError.Friendly(err) + "）"; return false; }
                done = before + last;
                if (log != null) log("已发送：" + rels[i]);
            }
            if (OnProgress != null) OnProgress(done, total, sw.Elapsed.TotalSeconds);
            return true;
        }
    }
}
