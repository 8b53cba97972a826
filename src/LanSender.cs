/*
 * Sends HTTP requests to a receiver on the local network. Url builds each address, Ping checks the
 * pairing code, MkDir creates a remote folder, and SendFile streams one file in a single POST.
 * Each call sends the code as a query value or a header, and returns success as a bool with a
 * message in error instead of throwing.
 */
using System;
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
