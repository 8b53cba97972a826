/*
 * Puts FTP/FTPS, WebDAV and SFTP behind one interface, ITransport, which takes paths relative to a
 * configured root. Each transport maps a relative path to a full URL or SFTP path, then runs one
 * request per call. The stream wrappers exist because FTP and WebDAV uploads are only committed
 * when the response is read after the request stream closes. Most lookup and delete methods
 * swallow errors and return sentinels such as -1, DateTime.MinValue or an empty list. Connect must
 * run before the other calls; in SftpTransport every other call uses the client that Connect
 * creates.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography;
using System.Net;
using System.Threading;

namespace LanTransfer
{
    // 统一远端条目
    public class RemoteItem
    {
        /// <summary>
        /// Name starts empty rather than null. In this file only SftpTransport.List fills Modified;
        /// the FTP and WebDAV listings leave it at its default value.
        /// </summary>
        public string Name = "";
        public bool IsDir;
        public long Size;
        public DateTime Modified;
    }

    /// <summary>
    /// Relative paths may use either slash and may have leading or trailing slashes; each
    /// implementation normalises them. A caller should check CanResume before passing a nonzero
    /// offset to OpenWrite, because WebDAV throws NotSupportedException in that case.
    /// </summary>
    public interface ITransport : IDisposable
    {
        string Name { get; }
        bool CanResume { get; }
        bool CanParallel { get; }
        void Connect();
        void MkDir(string rel);
        bool Exists(string rel);
        /// <summary>
        /// Callers tell "missing" from "empty" by the sign, so a zero-length file must return 0 and
        /// never -1.
        /// </summary>
        long Stat(string rel);            // 不存在返回 -1（长度>=0）
        DateTime StatTime(string rel);    // 不存在返回 DateTime.MinValue
        List<RemoteItem> List(string rel);
        Stream OpenRead(string rel, long offset);
        Stream OpenWrite(string rel, long offset);  // offset>0 表示在偏移处续写
        void SetModified(string rel, DateTime utc);
        void Delete(string rel);
    }

    // ---------- FTP（WebRequest 实现，系统自带） ----------
    public class FtpTransport : ITransport
    {
        public string Host, Root, User, Pwd;
        public int Port;
        public bool Tls;
        public Action<string> Log;
        public FtpTransport(string host, int port, string root, string user, string pwd, bool tls, Action<string> log)
        { Host = host; Port = port; Root = root; User = user; Pwd = pwd; Tls = tls; Log = log; }

        public string Name { get { return Tls ? "FTPS" : "FTP"; } }
        public bool CanResume { get { return true; } }
        public bool CanParallel { get { return false; } }   // 保守：单通道

        private string Url(string rel)
        {
            string r = Root == null ? "" : Root.Trim('/');
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("ftp://").Append(Host).Append(":").Append(Port).Append("/");
            if (r.Length > 0) sb.Append(r).Append("/");
            if (!string.IsNullOrEmpty(rel))
            {
                string p = rel.Replace('\\', '/').Trim('/');
                string[] segs = p.Split('/');
                for (int i = 0; i < segs.Length; i++)
                {
                    if (i > 0) sb.Append("/");
                    sb.Append(Uri.EscapeDataString(segs[i]));
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Passive binary mode with KeepAlive off means each call opens and closes its own control
        /// connection. No session state carries over between calls. Timeout covers waiting for the
        /// response (30 s), and ReadWriteTimeout covers each stream read or write (60 s).
        /// </summary>
        private FtpWebRequest Req(string url, string method)
        {
            FtpWebRequest r = (FtpWebRequest)WebRequest.Create(url);
            r.Method = method;
            r.Credentials = new NetworkCredential(User, Pwd);
            r.UsePassive = true;
            r.UseBinary = true;
            r.KeepAlive = false;
            r.Timeout = 30000;
            r.ReadWriteTimeout = 60000;
            if (Tls) r.EnableSsl = true;
            return r;
        }
        /// <summary>
        /// Connect only proves that the root can be listed with these credentials. It keeps nothing
        /// open, and any failure is rethrown as an IOException carrying the original message.
        /// </summary>
        public void Connect()
        {
            try
            {
                FtpWebRequest r = Req(Url(""), WebRequestMethods.Ftp.ListDirectory);
                using (FtpWebResponse resp = (FtpWebResponse)r.GetResponse()) { }
            }
            catch (Exception e) { throw new IOException("FTP 连接失败：" + e.Message); }
        }
        /// <summary>
        /// Only the last segment of rel is created, so any parent directories must already exist.
        /// Every error, including "already exists", is swallowed, so a failed create is also
        /// silent.
        /// </summary>
        public void MkDir(string rel)
        {
            try
            {
                FtpWebRequest r = Req(Url(rel), WebRequestMethods.Ftp.MakeDirectory);
                using (FtpWebResponse resp = (FtpWebResponse)r.GetResponse()) { }
            }
            catch { /* 已存在则忽略 */ }
        }
        /// <summary>
        /// Relies on the SIZE command, so a directory or a server that rejects SIZE reads as
        /// missing.
        /// </summary>
        public bool Exists(string rel)
        {
            try { return Stat(rel) >= 0; } catch { return false; }
        }
        /// <summary>
        /// Uses the SIZE command and returns the response's ContentLength. Any failure at all, not
        /// only a missing file, gives -1.
        /// </summary>
        public long Stat(string rel)
        {
            try
            {
                FtpWebRequest r = Req(Url(rel), WebRequestMethods.Ftp.GetFileSize);
                using (FtpWebResponse resp = (FtpWebResponse)r.GetResponse())
                {
                    return resp.ContentLength;
                }
            }
            catch { return -1; }
        }
        /// <summary>
        /// Uses the MDTM command. The server time is converted to UTC, and any failure gives
        /// DateTime.MinValue.
        /// </summary>
        public DateTime StatTime(string rel)
        {
            try
            {
                FtpWebRequest r = Req(Url(rel), WebRequestMethods.Ftp.GetDateTimestamp);
                using (FtpWebResponse resp = (FtpWebResponse)r.GetResponse())
                {
                    return resp.LastModified.ToUniversalTime();
                }
            }
            catch { return DateTime.MinValue; }
        }
        /// <summary>
        /// The whole detailed listing is buffered before decoding. A strict UTF-8 decoder throws on
        /// invalid bytes, and that exception triggers the fallback to code page 936. Lines that no
        /// parser pattern recognises are dropped, and so are "." and "..". Any network error
        /// returns whatever was collected so far, which is normally an empty list.
        /// </summary>
        public List<RemoteItem> List(string rel)
        {
            List<RemoteItem> list = new List<RemoteItem>();
            try
            {
                FtpWebRequest r = Req(Url(rel), WebRequestMethods.Ftp.ListDirectoryDetails);
                using (FtpWebResponse resp = (FtpWebResponse)r.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    byte[] data = ms.ToArray();
                    // 先按 UTF-8 解，失败再按 GBK
                    string txt;
                    try { txt = new System.Text.UTF8Encoding(false, true).GetString(data); }
                    catch { txt = System.Text.Encoding.GetEncoding(936).GetString(data); }
                    foreach (string line in txt.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        RemoteItem it = ParseListLine(line);
                        if (it != null && it.Name != "." && it.Name != "..") list.Add(it);
                    }
                }
            }
            catch { }
            return list;
        }
        // 解析 Unix 风格（drwxr-xr-x ... name）与 DOS 风格（2024-.. <DIR> name / size name）
        private static RemoteItem ParseListLine(string line)
        {
            if (line == null) return null;
            line = line.TrimEnd();
            if (line.Length == 0) return null;
            RemoteItem it = new RemoteItem();
            try
            {
                // Splitting on runs of whitespace gives the field positions the three patterns
                // below test.
                string[] p = System.Text.RegularExpressions.Regex.Split(line, @"\s+");
                // Unix form: "drwxr-xr-x 2 u g 4096 Jan 1 12:00 My Docs" splits so that
                // p[4]="4096" and p[8]="My". The name then runs from where "My" first appears to
                // the end of the line, which keeps "My Docs" whole. Symbolic links (leading "l")
                // are kept and reported as files.
                if (p.Length >= 9 && (p[0].StartsWith("d") || p[0].StartsWith("-") || p[0].StartsWith("l")))
                {
                    it.IsDir = p[0].StartsWith("d");
                    long sz; long.TryParse(p[4], out sz); it.Size = sz;
                    // 文件名是从第 9 段起拼起来（可能含空格）
                    int idx = line.IndexOf(p[8]);
                    it.Name = idx >= 0 ? line.Substring(idx) : p[8];
                    return it;
                }
                // DOS directory form: in "01-02-24 10:00AM <DIR> folder", everything after the
                // 5-character "<DIR>" marker, trimmed, becomes the name. No size is set for
                // directories.
                if (p.Length >= 4 && (p[2].ToUpper().StartsWith("<DIR>") || p[3].ToUpper().StartsWith("<DIR>")))
                {
                    it.IsDir = true;
                    int idx = line.ToUpper().IndexOf("<DIR>");
                    it.Name = line.Substring(idx + 5).Trim();
                    return it;
                }
                // DOS file form: in "01-02-24 10:00AM 1234 a b.txt", p[2] parses as the size 1234,
                // and the name runs from "a" to the end of the line. If p[2] isn't a number, the
                // line is not recognised and yields null.
                if (p.Length >= 4)
                {
                    long sz; if (long.TryParse(p[2], out sz))
                    {
                        it.Size = sz;
                        int idx = line.IndexOf(p[3]);
                        it.Name = idx >= 0 ? line.Substring(idx) : p[3];
                        return it;
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// A positive offset sets ContentOffset, so the download starts at that byte. The response
        /// is handed to FtpStream, and disposing the stream closes the response. Unlike Stat,
        /// errors here propagate to the caller.
        /// </summary>
        public Stream OpenRead(string rel, long offset)
        {
            FtpWebRequest r = Req(Url(rel), WebRequestMethods.Ftp.DownloadFile);
            if (offset > 0) r.ContentOffset = offset;
            FtpWebResponse resp = (FtpWebResponse)r.GetResponse();
            return new FtpStream(resp.GetResponseStream(), resp, false);
        }
        /// <summary>
        /// A positive offset sets ContentOffset so the upload resumes at that byte. Nothing is
        /// committed until the returned stream is disposed; FtpStream then reads the server
        /// response.
        /// </summary>
        public Stream OpenWrite(string rel, long offset)
        {
            FtpWebRequest r = Req(Url(rel), WebRequestMethods.Ftp.UploadFile);
            if (offset > 0) r.ContentOffset = offset;
            Stream s = r.GetRequestStream();
            return new FtpStream(s, r, true);
        }
        /// <summary>
        /// Left empty on purpose, so callers get no error and the remote time stays whatever the
        /// server set.
        /// </summary>
        public void SetModified(string rel, DateTime utc)
        {
            // FTP 修改时间设置不普遍支持（MFMT 非标准），静默忽略
        }
        public void Delete(string rel)
        {
            try
            {
                FtpWebRequest r = Req(Url(rel), WebRequestMethods.Ftp.DeleteFile);
                using (FtpWebResponse resp = (FtpWebResponse)r.GetResponse()) { }
            }
            catch { }
        }
        public void Dispose() { }

        // 包装：让数据流与响应一起释放
        private class FtpStream : Stream
        {
            private Stream inner;
            private object holder;
            private bool upload;
            public FtpStream(Stream s, object h, bool up) { inner = s; holder = h; upload = up; }
            public override bool CanRead { get { return !upload; } }
            public override bool CanWrite { get { return upload; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { try { inner.Flush(); } catch { } }
            public override int Read(byte[] buffer, int offset, int count) { return inner.Read(buffer, offset, count); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { }
            public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }
            /// <summary>
            /// The order matters: the request stream must be closed before GetResponse can return
            /// the server's final reply for an upload. For downloads, holder is the response, which
            /// is simply closed. All errors here are swallowed, so an upload the server rejected is
            /// not reported by Dispose.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                try { inner.Close(); } catch { }
                try
                {
                    // 上传完成后需要读取响应才算提交成功
                    FtpWebRequest fr = holder as FtpWebRequest;
                    if (fr != null && upload)
                    {
                        using (FtpWebResponse resp = (FtpWebResponse)fr.GetResponse()) { }
                    }
                    FtpWebResponse fwr = holder as FtpWebResponse;
                    if (fwr != null) fwr.Close();
                }
                catch { }
                base.Dispose(disposing);
            }
        }
    }

    // ---------- WebDAV（HttpWebRequest + PROPFIND） ----------
    public class DavTransport : ITransport
    {
        public string Host, Root, User, Pwd;
        public int Port;
        public bool Tls;
        public Action<string> Log;
        public DavTransport(string host, int port, bool tls, string root, string user, string pwd, Action<string> log)
        { Host = host; Port = port; Tls = tls; Root = root; User = user; Pwd = pwd; Log = log; }

        public string Name { get { return Tls ? "WebDAV(S)" : "WebDAV"; } }
        public bool CanResume { get { return false; } }
        public bool CanParallel { get { return false; } }

        private string Url(string rel)
        {
            string r = Root == null ? "" : Root.Trim('/');
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(Tls ? "https://" : "http://").Append(Host).Append(":").Append(Port).Append("/");
            if (r.Length > 0) sb.Append(r).Append("/");
            if (!string.IsNullOrEmpty(rel))
            {
                string p = rel.Replace('\\', '/').Trim('/');
                string[] segs = p.Split('/');
                for (int i = 0; i < segs.Length; i++)
                {
                    if (i > 0) sb.Append("/");
                    sb.Append(Uri.EscapeDataString(segs[i]));
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Redirects are not followed, so a server that answers with a redirect surfaces as an
        /// error or an empty result. When Tls is on, the callback is assigned to the process-wide
        /// ServicePointManager. It then applies to every later HTTPS request in the process,
        /// accepting a certificate only when there are no policy errors.
        /// </summary>
        private HttpWebRequest Req(string url, string method)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = method;
            r.Credentials = new NetworkCredential(User, Pwd);
            r.Timeout = 30000;
            r.ReadWriteTimeout = 120000;
            r.AllowAutoRedirect = false;
            r.KeepAlive = false;
            if (Tls)
            {
                // 证书校验：拒绝 TLS 证书异常
                System.Net.Security.RemoteCertificateValidationCallback cb = delegate(object sender,
                    System.Security.Cryptography.X509Certificates.X509Certificate cert,
                    System.Security.Cryptography.X509Certificates.X509Chain chain,
                    System.Net.Security.SslPolicyErrors errors)
                {
                    return errors == System.Net.Security.SslPolicyErrors.None;
                };
                ServicePointManager.ServerCertificateValidationCallback = cb;
            }
            return r;
        }
        /// <summary>
        /// A 207 Multi-Status that arrives through the exception is treated as success. Any other
        /// WebException, including one with no response at all, becomes an IOException.
        /// </summary>
        public void Connect()
        {
            // WebDAV 服务器要求 Depth:0 + ContentLength=0，否则报 411（Content-Length header required）
            try
            {
                HttpWebRequest r = Req(Url(""), "PROPFIND");
                r.ContentLength = 0;
                r.Headers.Add("Depth", "0");
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) { }
            }
            catch (WebException e)
            {
                HttpWebResponse hr = e.Response as HttpWebResponse;
                if (hr != null && (int)hr.StatusCode == 207) return;   // 207 Multi-Status 表示目录已存在
                throw new IOException("WebDAV 连接失败：" + e.Message);
            }
        }
        /// <summary>
        /// Each prefix is created in turn, so "a/b/c" sends MKCOL for "a", then "a/b", then
        /// "a/b/c". Errors are swallowed because segments that already exist are expected to fail.
        /// An empty rel does nothing.
        /// </summary>
        public void MkDir(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return;
            string p = rel.Replace('\\', '/').Trim('/');
            string[] segs = p.Split('/');
            string cur = "";
            for (int i = 0; i < segs.Length; i++)
            {
                cur = i == 0 ? segs[0] : cur + "/" + segs[i];
                try
                {
                    HttpWebRequest r = Req(Url(cur), "MKCOL");
                    r.ContentLength = 0;
                    // The response is disposed in a finally block so that the connection is
                    // released even on this path.
                    HttpWebResponse resp = (HttpWebResponse)r.GetResponse();
                    try { }
                    finally { if (resp != null) resp.Dispose(); }
                }
                catch { }
            }
        }
        public bool Exists(string rel)
        {
            return Stat(rel) >= 0;
        }
        /// <summary>
        /// A Depth 0 PROPFIND returns properties for the item alone. An item with no
        /// getcontentlength property, which is usual for a collection, yields 0 through ReadLength.
        /// A 404, a network failure or malformed XML all yield -1.
        /// </summary>
        public long Stat(string rel)
        {
            try
            {
                HttpWebRequest r = Req(Url(rel), "PROPFIND");
                r.ContentLength = 0;
                r.Headers.Add("Depth", "0");
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (Stream s = resp.GetResponseStream())
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(s);
                    return ReadLength(doc);
                }
            }
            catch { return -1; }
        }
        /// <summary>
        /// Takes the first DAV: getcontentlength element anywhere in the document. If the element
        /// is absent, or its text is not a number, the result is 0.
        /// </summary>
        private static long ReadLength(XmlDocument doc)
        {
            try
            {
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("d", "DAV:");
                XmlNode n = doc.SelectSingleNode("//d:getcontentlength", ns);
                if (n != null) { long val; long.TryParse(n.InnerText.Trim(), out val); return val; }
            }
            catch { }
            return 0;
        }
        /// <summary>
        /// getlastmodified is normally an RFC 1123 string ending in GMT. AssumeUniversal together
        /// with AdjustToUniversal yields a UTC DateTime even when the string has no zone. A missing
        /// property, unparsable text or any request failure gives DateTime.MinValue.
        /// </summary>
        public DateTime StatTime(string rel)
        {
            try
            {
                HttpWebRequest r = Req(Url(rel), "PROPFIND");
                r.ContentLength = 0;
                r.Headers.Add("Depth", "0");
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (Stream s = resp.GetResponseStream())
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(s);
                    XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("d", "DAV:");
                    XmlNode n = doc.SelectSingleNode("//d:getlastmodified", ns);
                    if (n != null)
                    {
                        DateTime dt;
                        if (DateTime.TryParse(n.InnerText.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out dt))
                            return dt;
                    }
                }
            }
            catch { }
            return DateTime.MinValue;
        }
        /// <summary>
        /// A Depth 1 PROPFIND returns one response for the collection itself plus one for each
        /// direct child.
        /// </summary>
        public List<RemoteItem> List(string rel)
        {
            List<RemoteItem> list = new List<RemoteItem>();
            try
            {
                HttpWebRequest r = Req(Url(rel), "PROPFIND");
                r.ContentLength = 0;
                r.Headers.Add("Depth", "1");
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (Stream s = resp.GetResponseStream())
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(s);
                    XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("d", "DAV:");
                    // The request's own path is computed here so that its entry can be recognised
                    // and skipped below. The comparison unescapes both sides and ignores case and
                    // a trailing slash.
                    string selfPath = new Uri(Url(rel)).AbsolutePath.TrimEnd('/');
                    foreach (XmlNode node in doc.SelectNodes("//d:response", ns))
                    {
                        try
                        {
                            XmlNode href = node.SelectSingleNode("d:href", ns);
                            if (href == null) continue;
                            string h = href.InnerText.Trim();
                            // href 可能是绝对 URI；取 path 部分
                            Uri hu;
                            string path = Uri.TryCreate(h, UriKind.Absolute, out hu) ? hu.AbsolutePath : h;
                            // 跳过自身
                            if (string.Equals(Uri.UnescapeDataString(path).TrimEnd('/'),
                                Uri.UnescapeDataString(selfPath), StringComparison.OrdinalIgnoreCase)) continue;
                            // The name is the last segment of the unescaped href. For example,
                            // "/dav/x/My%20Dir/" becomes "My Dir", and IsDir is set from the
                            // resourcetype collection marker. Entries that fail to parse are
                            // skipped one by one, so the rest of the listing survives.
                            string decoded = Uri.UnescapeDataString(h.TrimEnd('/'));
                            int slash = decoded.LastIndexOf('/');
                            string name = slash >= 0 ? decoded.Substring(slash + 1) : decoded;
                            if (name.Length == 0) continue;
                            RemoteItem it = new RemoteItem();
                            it.Name = name;
                            it.IsDir = node.SelectSingleNode(".//d:resourcetype/d:collection", ns) != null;
                            XmlNode lenNode = node.SelectSingleNode(".//d:getcontentlength", ns);
                            if (lenNode != null) { long val; long.TryParse(lenNode.InnerText.Trim(), out val); it.Size = val; }
                            list.Add(it);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return list;
        }
        /// <summary>
        /// A positive offset adds a Range header of the form bytes=offset-. The response stream is
        /// returned directly, so disposing it releases the response.
        /// </summary>
        public Stream OpenRead(string rel, long offset)
        {
            HttpWebRequest r = Req(Url(rel), "GET");
            if (offset > 0) r.AddRange(offset);
            HttpWebResponse resp = (HttpWebResponse)r.GetResponse();
            return resp.GetResponseStream();
        }
        /// <summary>
        /// PUT is always sent from the start, so a nonzero offset is refused here, consistent with
        /// CanResume being false.
        /// </summary>
        public Stream OpenWrite(string rel, long offset)
        {
            if (offset > 0) throw new NotSupportedException("WebDAV 不支持断点续传");
            HttpWebRequest r = Req(Url(rel), "PUT");
            Stream s = r.GetRequestStream();
            return new DavPutStream(s, r);
        }
        public void SetModified(string rel, DateTime utc) { }
        public void Delete(string rel)
        {
            try
            {
                HttpWebRequest r = Req(Url(rel), "DELETE");
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) { }
            }
            catch { }
        }
        public void Dispose() { }

        /// <summary>
        /// Works like FtpStream for uploads: closing the request stream and then reading the
        /// response is what completes the PUT. Any error on the response is swallowed.
        /// </summary>
        private class DavPutStream : Stream
        {
            private Stream inner;
            private HttpWebRequest req;
            public DavPutStream(Stream s, HttpWebRequest r) { inner = s; req = r; }
            public override bool CanRead { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { try { inner.Flush(); } catch { } }
            public override int Read(byte[] b, int o, int c) { throw new NotSupportedException(); }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long v) { }
            public override void Write(byte[] b, int o, int c) { inner.Write(b, o, c); }
            protected override void Dispose(bool disposing)
            {
                try { inner.Close(); } catch { }
                try
                {
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) { }
                }
                catch { }
                base.Dispose(disposing);
            }
        }
    }

    // ---------- SFTP（SSH.NET） ----------
    public class SftpTransport : ITransport
    {
        public string Host, Root, User, Pwd;
        public int Port;
        public Action<string> Log;
        /// <summary>
        /// The fingerprint is compared case-insensitively against a SHA-256 of the raw host key
        /// bytes written as 64 lowercase hex digits. When it is empty, the first key seen is
        /// accepted.
        /// </summary>
        public string ExpectedHostKey;     // SHA256 十六进制小写
        public Action<string> SaveHostKey; // 首次信任时的持久化回调
        private Renci.SshNet.SftpClient client;

        public SftpTransport(string host, int port, string root, string user, string pwd, Action<string> log)
        { Host = host; Port = port; Root = root; User = user; Pwd = pwd; Log = log; }

        public string Name { get { return "SFTP"; } }
        public bool CanResume { get { return true; } }
        public bool CanParallel { get { return true; } }  // SFTP 可多会话并行

        /// <summary>
        /// Only trailing slashes are trimmed from Root, so an absolute root such as "/srv/up" stays
        /// absolute. For example, root "/srv/up/" and rel "\a\b" give "/srv/up/a/b". With no root
        /// and an empty rel, the result is ".", the session's starting directory.
        /// </summary>
        private string P(string rel)
        {
            string r = Root == null ? "" : Root.TrimEnd('/');
            string p = rel == null ? "" : rel.Replace('\\', '/').Trim('/');
            if (p.Length == 0) return r.Length == 0 ? "." : r;
            return r.Length == 0 ? p : r + "/" + p;
        }
        /// <summary>
        /// Reuses a client that is still connected. Otherwise it builds a new one on port 22 when
        /// Port is 0 or below, and it does not dispose an earlier client here. The host-key handler
        /// must be attached before client.Connect, because the key is checked during the handshake.
        /// </summary>
        public void Connect()
        {
            if (client != null && client.IsConnected) return;
            client = new Renci.SshNet.SftpClient(Host, Port <= 0 ? 22 : Port, User, Pwd);
            client.OperationTimeout = TimeSpan.FromSeconds(25);
            // TOFU 处理：首次信任并保存，指纹不同→拒绝连接
            client.HostKeyReceived += delegate(object sender, Renci.SshNet.Common.HostKeyEventArgs e)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    string fp = BitConverter.ToString(sha.ComputeHash(e.HostKey)).Replace("-", "").ToLowerInvariant();
                    // On first use the fingerprint is stored and passed to SaveHostKey; an
                    // exception from the callback does not stop the connection. Only the first 16
                    // hex digits are logged.
                    if (string.IsNullOrEmpty(ExpectedHostKey))
                    {
                        ExpectedHostKey = fp;
                        e.CanTrust = true;
                        if (SaveHostKey != null) { try { SaveHostKey(fp); } catch { } }
                        if (Log != null) Log("SFTP 首次连接，已保存主机指纹：" + fp.Substring(0, Math.Min(16, fp.Length)) + "…");
                    }
                    else
                    {
                        // A mismatch leaves CanTrust false, so the library aborts the connection
                        // and Connect throws.
                        e.CanTrust = string.Equals(ExpectedHostKey, fp, StringComparison.OrdinalIgnoreCase);
                        if (!e.CanTrust && Log != null) Log("SFTP 主机指纹不匹配，已拒绝连接（可能是服务器换密钥或中间人攻击）。");
                    }
                }
            };
            client.Connect();
        }
        /// <summary>
        /// Creates each missing segment under Root in order, checking Exists first so that
        /// directories already present are left alone. Errors are swallowed, so a segment that
        /// cannot be created only shows up when a later call fails.
        /// </summary>
        public void MkDir(string rel)
        {
            string p = rel.Replace('\\', '/').Trim('/');
            string[] segs = p.Split('/');
            string cur = Root == null ? "" : Root.TrimEnd('/');
            for (int i = 0; i < segs.Length; i++)
            {
                cur = cur.Length == 0 ? segs[i] : cur + "/" + segs[i];
                try
                {
                    if (!client.Exists(cur)) client.CreateDirectory(cur);
                }
                catch { }
            }
        }
        public bool Exists(string rel)
        {
            try { return client.Exists(P(rel)); } catch { return false; }
        }
        /// <summary>
        /// A directory also returns its attribute size here rather than -1; any failure, including
        /// a missing path, gives -1.
        /// </summary>
        public long Stat(string rel)
        {
            try
            {
                Renci.SshNet.Sftp.SftpFileAttributes a = client.GetAttributes(P(rel));
                return a.Size;
            }
            catch { return -1; }
        }
        public DateTime StatTime(string rel)
        {
            try
            {
                // GetLastWriteTimeUtc returns UTC directly, so no conversion is needed, unlike the
                // FTP path.
                return client.GetLastWriteTimeUtc(P(rel));
            }
            catch { return DateTime.MinValue; }
        }
        public List<RemoteItem> List(string rel)
        {
            List<RemoteItem> list = new List<RemoteItem>();
            try
            {
                foreach (Renci.SshNet.Sftp.SftpFile f in client.ListDirectory(P(rel)))
                {
                    if (f.Name == "." || f.Name == "..") continue;
                    RemoteItem it = new RemoteItem();
                    it.Name = f.Name;
                    it.IsDir = f.IsDirectory;
                    it.Size = f.Attributes.Size;
                    it.Modified = f.LastWriteTime;
                    list.Add(it);
                }
            }
            catch { }
            return list;
        }
        /// <summary>
        /// Seeking on the SFTP stream moves the remote read position, so reading begins at the
        /// offset.
        /// </summary>
        public Stream OpenRead(string rel, long offset)
        {
            Renci.SshNet.Sftp.SftpFileStream fs = client.OpenRead(P(rel));
            if (offset > 0) fs.Seek(offset, SeekOrigin.Begin);
            return fs;
        }
        /// <summary>
        /// When resuming, OpenOrCreate keeps the bytes already written before the offset and
        /// writing continues from there. With offset 0, Create truncates any existing file.
        /// </summary>
        public Stream OpenWrite(string rel, long offset)
        {
            Renci.SshNet.Sftp.SftpFileStream fs;
            if (offset > 0)
            {
                fs = client.Open(P(rel), FileMode.OpenOrCreate, FileAccess.Write);
                fs.Seek(offset, SeekOrigin.Begin);
            }
            else fs = client.Open(P(rel), FileMode.Create, FileAccess.Write);
            return fs;
        }
        /// <summary>
        /// The current attributes are read first and written back with only the write time changed,
        /// so other attributes are sent unchanged.
        /// </summary>
        public void SetModified(string rel, DateTime utc)
        {
            try
            {
                Renci.SshNet.Sftp.SftpFileAttributes a = client.GetAttributes(P(rel));
                a.LastWriteTimeUtc = utc;
                client.SetAttributes(P(rel), a);
            }
            catch { }
        }
        public void Delete(string rel)
        {
            try { client.DeleteFile(P(rel)); } catch { }
        }
        /// <summary>
        /// Setting client to null after disposal means a later Connect builds a fresh client.
        /// </summary>
        public void Dispose()
        {
            try { if (client != null) client.Dispose(); } catch { }
            client = null;
        }
    }
}
