/*
 * Copies one local file to a remote transport target, and runs the receiving side of the LAN
 * transfer. CopyFile first stats the target, then either skips it, resolves a name conflict,
 * resumes a shorter prefix, or writes it with one stream or several threads that each own a byte
 * range. ReceiverServer binds the first free port in a fixed range and hands each accepted TCP
 * connection to its own handler thread. The handler parses a minimal HTTP request, checks the
 * pairing code and path, and stores the body under the save root without overwriting anything.
 * LanDiscovery broadcasts a magic string, and LanDiscoveryResponder answers with the machine name,
 * a local IP and the current receiver port.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace LanTransfer
{
    // Direction-agnostic single-file copy between LOCAL disk and a transport.
    public static class FileCopier
    {
        // onProgress(bytes): cumulative bytes; canceled()
        public static CopyOutcome CopyFile(ITransport t, string localPath, string remoteRel,
            int streams, Action<long> onProgress, Func<bool> canceled, Action<string> log,
            // Conflict handling when the target already exists.
            // mode: 0 = overwrite, 1 = skip, 2 = rename (auto), 3 = ask (askConflict returns the decision)
            int conflictMode = 0, Func<string, long, ConflictAction> askConflict = null)
        {
            // oc is returned from every exit, including the outer catch, so callers read Ok,
            // Skipped, Canceled, Bytes and Error instead of handling exceptions.
            var oc = new CopyOutcome();
            try
            {
                var fi = new FileInfo(localPath);
                // A missing or unreadable local file throws here, and the outer catch turns that
                // into Ok=false with the exception message.
                long size = fi.Length;

                // The code below treats a negative result as "target absent"; zero or more means
                // the target exists with that length.
                long dstLen = t.Stat(remoteRel);

                // "Identical" = same size AND modification time within 2 seconds: the file was already
                // transferred, so skip it. This uses no hashing, so it stays fast. When the host can't
                // report a time (MinValue) we treat it as different.
                if (dstLen == size)
                {
                    DateTime dstTime = DateTime.MinValue;
                    // Any failure while reading the remote time leaves MinValue, and MinValue
                    // always takes the not-identical path.
                    try { dstTime = t.StatTime(remoteRel); } catch { }
                    // Example: sizes equal, remote time 10:00:01.5, local time 10:00:00 gives a
                    // 1.5 s difference, which is within 2 s, so the file is skipped.
                    bool identical = dstTime != DateTime.MinValue && Math.Abs((dstTime - fi.LastWriteTimeUtc).TotalSeconds) <= 2.0;
                    if (identical)
                    {
                        // Bytes is set to the full size, so progress totals count a skipped file
                        // as done.
                        oc.Ok = true; oc.Skipped = true; oc.Bytes = size;
                        if (onProgress != null) onProgress(size);
                        return oc;
                    }
                }

                // Target already exists. Resolve per the chosen mode:
                //   0 overwrite (default) / 3 ask / 1 skip / 2 rename (auto-append " (N)").
                if (dstLen >= 0)
                {
                    // Overwrite is the fallback, so mode 0, any unknown mode, and mode 3 without a
                    // callback all write over the target.
                    ConflictAction act = ConflictAction.Overwrite;
                    if (conflictMode == 2) act = ConflictAction.Rename;
                    else if (conflictMode == 1) act = ConflictAction.Skip;
                    else if (conflictMode == 3 && askConflict != null) { try { act = askConflict(remoteRel, dstLen); } catch { act = ConflictAction.Skip; } }

                    if (act == ConflictAction.Skip)
                    {
                        // A skip still reports the full size through onProgress, which keeps
                        // overall progress consistent with the identical-file case.
                        oc.Ok = true; oc.Skipped = true; oc.Bytes = size;
                        if (log != null) log("  目标已存在，按设置跳过：" + remoteRel);
                        if (onProgress != null) onProgress(size);
                        return oc;
                    }
                    if (act == ConflictAction.Rename)
                    {
                        // Find a free remote name like "name (1).ext", "name (2).ext", ... (bounded loop).
                        string dir = Path.GetDirectoryName(remoteRel);
                        // Example: "docs\\a.txt" is tried as "docs/a (1).txt", then "docs/a
                        // (2).txt", and so on; only the directory part gets its backslashes turned
                        // into slashes.
                        string n = Path.GetFileNameWithoutExtension(remoteRel), ext = Path.GetExtension(remoteRel);
                        string newRel = remoteRel;
                        // If names (1) to (999) are all taken, newRel stays equal to remoteRel and
                        // execution continues with the original name.
                        for (int i = 1; i < 1000; i++)
                        {
                            string cand = (string.IsNullOrEmpty(dir) ? "" : dir.Replace('\\', '/') + "/") + n + " (" + i + ")" + ext;
                            if (t.Stat(cand) < 0) { newRel = cand; break; }
                        }
                        if (newRel != remoteRel)
                        {
                            if (log != null) log("  目标已存在，改名为：" + newRel);
                            remoteRel = newRel;
                            // The target is re-statted so the resume decision below is based on
                            // the new name and not on the length of the file that caused the
                            // conflict.
                            dstLen = t.Stat(remoteRel);
                        }
                    }
                    // else Overwrite → fall through and write over it.
                }
                // Resume happens only when the target is a non-empty, strictly shorter file and
                // the transport can resume. Example: 40 MB of a 100 MB file is present, so offset
                // is 40 MB; an equal or longer target restarts at 0.
                long offset = (dstLen > 0 && dstLen < size && t.CanResume) ? dstLen : 0;
                if (offset > 0 && log != null) log(string.Format("  断点续传：从 {0} / {1} 继续", MainForm.Human(offset), MainForm.Human(size)));

                // Example: streams=4 on a parallel-capable transport with a 100 MB file and no
                // resume gives 4 streams; a 20 MB file, or any resume, gives 1.
                int n2 = Math.Max(1, streams);
                if (!t.CanParallel) n2 = 1;
                if (size < 32L * 1024 * 1024) n2 = 1;   // small files: single stream
                if (offset > 0) n2 = 1;                 // resume implies single stream for simplicity

                if (n2 <= 1)
                {
                    // A 1 MB file buffer with sequential-scan hinting matches the 1 MB chunk size
                    // used by the loop.
                    using (var src = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
                    using (var dst = t.OpenWrite(remoteRel, offset))
                    {
                        // The local read position is moved to the same offset the remote writer
                        // starts at, so the appended bytes continue the existing prefix.
                        if (offset > 0) src.Seek(offset, SeekOrigin.Begin);
                        // done starts at offset, so both the progress values and the final size
                        // check include the prefix that was already present.
                        long done = offset;
                        var buf = new byte[1 << 20];
                        DateTime lastFlush = DateTime.Now;
                        while (true)
                        {
                            // Cancellation is checked between chunks. Returning inside the using
                            // blocks disposes both streams and leaves the partial target, which a
                            // later call can resume from when the transport supports it.
                            if (canceled != null && canceled()) { oc.Canceled = true; oc.Bytes = done; return oc; }
                            int r = src.Read(buf, 0, buf.Length);
                            if (r <= 0) break;
                            dst.Write(buf, 0, r);
                            done += r;
                            FlowControl.Wait(r);   // 调速：每块后台处理并占用配额，越快配合上限就按上限装满
                            if (onProgress != null) onProgress(done);
                            // Don't Flush every chunk: flush only about once a second and once at the end.
                            if ((DateTime.Now - lastFlush).TotalSeconds >= 1.0) { try { dst.Flush(); } catch { } lastFlush = DateTime.Now; }
                        }
                        dst.Flush();
                        oc.Bytes = done;
                        // This check runs after the final Flush, so a source that yields fewer
                        // bytes than its starting Length is reported as a failure through the
                        // outer catch.
                        if (done != size) throw new Exception(string.Format("源文件读取不完整：{0} / {1} 字节", done, size));
                    }
                }
                else
                {
                    // offset is always 0 on this branch, because any resume forces a single
                    // stream.
                    long rest = size - offset;
                    // Example: size 104,857,600 with 3 streams gives part 34,952,533; the ranges
                    // start at 0, 34,952,533 and 69,905,066, and the last range also takes the 1
                    // leftover byte.
                    long part = rest / n2;
                    // Each worker writes only its own slot of doneArr, with the count of bytes it
                    // has written; any worker may sum all slots to report total progress.
                    long[] doneArr = new long[n2];
                    Exception err = null;
                    int canceledFlag = 0;
                    var threads = new List<Thread>();
                    // The writer for stream 0 is opened on the calling thread, before any worker
                    // starts, and is handed to the first worker.
                    var firstOut = t.OpenWrite(remoteRel, 0);
                    for (int i = 0; i < n2; i++)
                    {
                        // idx copies the loop variable because the lambda would otherwise capture
                        // the shared i, which has moved on by the time the thread runs.
                        int idx = i;
                        long begin = offset + i * part;
                        // The last stream ends at size so that the integer-division remainder is
                        // still written.
                        long end = (i == n2 - 1) ? size : offset + (i + 1) * part;
                        var th = new Thread(() =>
                        {
                            Stream ds = null;
                            try
                            {
                                using (var src = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
                                {
                                    // Every stream except the first opens its own writer
                                    // positioned at the start of its range.
                                    ds = (idx == 0) ? firstOut : t.OpenWrite(remoteRel, begin);
                                    src.Seek(begin, SeekOrigin.Begin);
                                    var buf = new byte[1 << 20];
                                    long pos = begin;
                                    while (pos < end)
                                    {
                                        // A canceled worker sets the shared flag and returns; its
                                        // finally block still disposes its writer.
                                        if (canceled != null && canceled()) { Interlocked.Exchange(ref canceledFlag, 1); return; }
                                        // want is capped at the range end, so a stream never
                                        // writes bytes that belong to the next stream's range.
                                        int want = (int)Math.Min(buf.Length, end - pos);
                                        int r = src.Read(buf, 0, want);
                                        if (r <= 0) break;
                                        ds.Write(buf, 0, r);
                                        pos += r;
                                        FlowControl.Wait(r);   // 并行流都走同一个全局配额，所以总速度仍跟随滑块
                                        doneArr[idx] = pos - begin;
                                        long total = 0; for (int k = 0; k < doneArr.Length; k++) total += doneArr[k];
                                        // onProgress is called from worker threads with the
                                        // cumulative total across all streams, not with this
                                        // stream's own count.
                                        if (onProgress != null) onProgress(total);
                                    }
                                    ds.Flush();
                                    // A short read ends the loop early, and this turns that into
                                    // an error for this stream.
                                    if (pos != end) throw new Exception(string.Format("分块写入不完整：{0} / {1} 字节", pos - begin, end - begin));
                                }
                            }
                            catch (Exception ex) { err = ex; }
                            finally
                            {
                                // An exception from Dispose is recorded only when no earlier error
                                // exists, so the first failure seen by this thread is the one
                                // kept.
                                if (ds != null) { try { ds.Dispose(); } catch (Exception ex) { if (err == null) err = ex; } }
                            }
                        });
                        // Background threads cannot keep the process alive if it exits during a
                        // transfer.
                        th.IsBackground = true; threads.Add(th); th.Start();
                    }
                    // All workers are joined before doneArr, canceledFlag or err are read.
                    foreach (var th in threads) th.Join();
                    try { firstOut.Dispose(); } catch { }
                    long written = 0; for (int k = 0; k < doneArr.Length; k++) written += doneArr[k];
                    // Cancellation wins over errors, and it is checked again after the join so a
                    // cancel that happens after the last chunk is still reported.
                    if (canceledFlag != 0 || (canceled != null && canceled()))
                    { oc.Canceled = true; oc.Bytes = written + offset; return oc; }
                    // Rethrowing sends a worker failure to the outer catch, which returns Ok=false
                    // with its message.
                    if (err != null) throw err;
                    if (written + offset != size) throw new Exception(string.Format("写入不完整：{0} / {1} 字节", written + offset, size));
                    oc.Bytes = written + offset;
                }

                // best-effort: copy modification time onto the remote so incremental sync can compare later
                try { t.SetModified(remoteRel, fi.LastWriteTimeUtc); } catch { /* many servers don't allow this; harmless */ }

                // Ok is set only after all data has been written; a failure of the preceding
                // modification-time update does not change it.
                oc.Ok = true;
                return oc;
            }
            catch (Exception ex)
            {
                // Only the exception message is kept on the outcome; the exception itself is
                // logged and discarded.
                oc.Ok = false; oc.Error = ex.Message;
                if (log != null) log("  复制出错：" + ex.Message);
                return oc;
            }
        }
    }

    // -------- LAN Receiver / UDP discovery (HTTP receive server; TCP + UDP on LAN) --------

    public class ReceiverServer : IDisposable
    {
        /// <summary>
        /// listener is replaced by Start and set to null by Stop.
        /// </summary>
        System.Net.Sockets.TcpListener listener;
        Thread acceptThread;
        /// <summary>
        /// running is written by Start and Stop and read by the accept loop and every handler
        /// thread, which is why it is volatile.
        /// </summary>
        volatile bool running;
        public int Port;
        /// <summary>
        /// The pairing code is generated once, in the constructor, and stays the same across Stop
        /// and Start on the same instance.
        /// </summary>
        public string Code;
        public string SaveRoot;
        public Action<string> Log;
        // Track in-flight handler clients so Stop() can actually drop a slow/stuck transfer.
        readonly object clientsLock = new object();
        /// <summary>
        /// clients holds every accepted connection whose handler is still running; all access goes
        /// through clientsLock.
        /// </summary>
        readonly List<System.Net.Sockets.TcpClient> clients = new List<System.Net.Sockets.TcpClient>();

        public ReceiverServer(string saveRoot, Action<string> log)
        {
            SaveRoot = saveRoot; Log = log; Code = NewCode();
        }

        static string NewCode()
        {
            // 6-digit code from a crypto RNG
            byte[] rb = new byte[4];
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes(rb);
            uint v = BitConverter.ToUInt32(rb, 0);
            // v % 900000 falls in 0 to 899,999, so the result is always 100000 to 999999, which is
            // six digits. Example: v=1,234,567 gives 334,567, so the code is "434567".
            return (100000 + (int)(v % 900000u)).ToString();
        }

        // Try to start on 50515-50540; move to next port if busy.
        public bool Start(out string error)
        {
            error = "";
            // The save root is created before any port is bound, so a bad directory fails fast
            // without leaving a listener open.
            try { Directory.CreateDirectory(SaveRoot); }
            catch (Exception ex) { error = "无法创建接收目录：" + ex.Message; return false; }
            // The loop tries 26 ports, 50515 to 50540 inclusive, and keeps the first one where
            // either listener form starts.
            for (int p = 50515; p <= 50540; p++)
            {
                System.Net.Sockets.TcpListener l = null;
                try
                {
                    try
                    {
                        l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.IPv6Any, p);
                        // DualMode on an IPv6-any socket also accepts IPv4 peers as v4-mapped
                        // addresses.
                        l.Server.DualMode = true;   // accept both IPv6 and (v4-mapped) IPv4 peers
                        l.Start();
                    }
                    catch
                    {
                        if (l != null) { try { l.Stop(); } catch {} }
                        // If the dual-mode IPv6 listener cannot start, an IPv4-only listener is
                        // tried on the same port before moving on.
                        l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, p);
                        l.Start();
                    }
                    // The fields are set before the accept thread starts, so AcceptLoop sees a
                    // live listener and running=true.
                    listener = l; Port = p; running = true;
                    acceptThread = new Thread(AcceptLoop) { IsBackground = true };
                    acceptThread.Start();
                    if (Log != null) Log("接收端已启动，端口 " + p + "，配对码 " + Code);
                    return true;
                }
                catch
                {
                    // Reaching this catch means both listener forms failed on this port, so it is
                    // cleaned up and the next port is tried.
                    try { if (l != null) l.Stop(); } catch { }
                }
            }
            error = "50515-50540 端口都被占用，无法启动接收端。";
            return false;
        }

        public void Stop()
        {
            // wasRunning makes repeated Stop or Dispose calls log only once.
            bool wasRunning = running;
            running = false;
            // Stopping the listener makes a blocked AcceptTcpClient throw, and AcceptLoop then
            // sees running=false and exits.
            try { if (listener != null) listener.Stop(); } catch { }
            listener = null;
            // Close any client connections still being handled, so a slow/stuck in-flight transfer can't
            // keep running on a worker thread after Stop().
            lock (clientsLock)
            {
                // Closing each socket makes the handler's pending read fail, and the handler also
                // checks running before each chunk.
                foreach (var c in clients)
                    try { c.Close(); } catch { }
                clients.Clear();
            }
            if (wasRunning && Log != null) Log("接收端已停止。");
        }

        public void Dispose() { Stop(); }

        void AcceptLoop()
        {
            while (running)
            {
                System.Net.Sockets.TcpClient client = null;
                // An accept failure while still running is skipped and the loop waits for the next
                // connection.
                try { client = listener.AcceptTcpClient(); }
                catch { if (!running) break; continue; }
                // Register before starting the handler (so Stop() can drop it), and discard if we're no longer
                // running — a connection that was already queued on the accept backlog right after Stop().
                lock (clientsLock)
                {
                    // This check runs under the same lock Stop uses, so a connection is either
                    // closed here or is in clients when Stop clears them.
                    if (!running) { try { client.Close(); } catch { } continue; }
                    clients.Add(client);
                }
                // Each connection gets its own background thread, so a slow upload does not block
                // other connections.
                var t = new Thread(() => HandleClient(client)) { IsBackground = true };
                t.Start();
            }
        }

        static string ReadHeader(System.Net.Sockets.NetworkStream ns)
        {
            // read until \r\n\r\n, timeout or size limit
            var ms = new MemoryStream();
            // match counts how much of "\r\n\r\n" has been seen. Example: "\r\n\r\r\n\r\n" resets
            // to 1 at the fourth byte and finishes at the last one.
            int match = 0;
            var sw = DateTime.UtcNow.AddSeconds(15);
            // Reading stops at the blank line, at EOF, after 15 seconds, or at 32 KB. Each blocked
            // read is also bounded by the 30 s receive timeout that HandleClient sets.
            while (DateTime.UtcNow < sw && ms.Length < 32 * 1024)
            {
                // Reading one byte at a time means no body bytes are consumed past the blank line,
                // so the upload loop starts exactly at the body.
                int b = ns.ReadByte();
                if (b < 0) break;
                ms.WriteByte((byte)b);
                if ((match == 0 && b == '\r') || (match == 1 && b == '\n') || (match == 2 && b == '\r') || (match == 3 && b == '\n'))
                { match++; if (match == 4) break; }
                else match = (b == '\r') ? 1 : 0;
            }
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }

        void HandleClient(System.Net.Sockets.TcpClient client)
        {
            // Always unregister + close this client when the handler ends, even on a mid-stream
            // exception, so a dead connection can't linger in the tracked list for the life of the app.
            try
            {
                try
                {
                    using (client)
                    {
                        // These timeouts make a silent peer fail the handler instead of holding
                        // its thread indefinitely.
                        client.ReceiveTimeout = 30000; client.SendTimeout = 30000;
                        var ns = client.GetStream();
                        string header = ReadHeader(ns);
                        // A peer that sends nothing before closing or timing out gets no response.
                        if (string.IsNullOrEmpty(header)) return;
                        var lines = header.Replace("\r\n", "\n").Split('\n');
                        string first = lines.Length > 0 ? lines[0].Trim() : "";
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 1; i < lines.Length; i++)
                        {
                            int idx = lines[i].IndexOf(':');
                            // Header names match case-insensitively, lines without a name before a
                            // colon are ignored, and a repeated header keeps its last value.
                            if (idx > 0) headers[lines[i].Substring(0, idx).Trim()] = lines[i].Substring(idx + 1).Trim();
                        }

                        if (first.StartsWith("GET /ping", StringComparison.OrdinalIgnoreCase))
                        {
                            string reqCode = QueryValue(first, "code");
                            string hdrCode = headers.ContainsKey("X-LanExpress-Code") ? headers["X-LanExpress-Code"] : "";
                            // An empty code never matches, and a correct code in either the query
                            // or the header is enough for the ping.
                            if ((reqCode != "" && reqCode == Code) || (hdrCode != "" && hdrCode == Code))
                                SendText(ns, 200, "LANEXPRESS " + Code);   // body for clients to verify code
                            else SendText(ns, 403, "BAD CODE");
                            return;
                        }
                        // Only "/" and "/?…" serve the status page; any other GET path falls
                        // through to the 404 below.
                        if (first.StartsWith("GET / ", StringComparison.OrdinalIgnoreCase) || first.StartsWith("GET /?", StringComparison.OrdinalIgnoreCase))
                        {
                            string page = "<!doctype html><meta charset=\"utf-8\"><title>局域网快传 - 接收端</title>" +
                              "<body style=\"font-family:Segoe UI,Microsoft YaHei;background:#f6f5fb;color:#2b2b3a;padding:40px\">" +
                              "<h2>局域网快传 · 接收端</h2>" +
                              "<p>接收端已启动。请在接收端的本机窗口中查看 6 位配对码，再在另一台电脑的 LanExpress 里选择“发送到接收端”。</p>" +
                              "<p style=\"color:#777\">本页面不显示配对码，也不显示保存路径；传输只应在同一局域网内进行。</p></body>";
                            SendText(ns, 200, page, "text/html; charset=utf-8");
                            return;
                        }

                        bool isUpload = first.StartsWith("POST /upload", StringComparison.OrdinalIgnoreCase);
                        bool isMkdir = first.StartsWith("POST /mkdir", StringComparison.OrdinalIgnoreCase);
                        if (!isUpload && !isMkdir)
                        { SendText(ns, 404, "NOT FOUND"); return; }

                        // For uploads and mkdir, the header takes precedence over the query, so a
                        // wrong header code fails even if the query code is correct.
                        string code = headers.ContainsKey("X-LanExpress-Code") ? headers["X-LanExpress-Code"] : QueryValue(first, "code");
                        if (code != Code) { SendText(ns, 403, "BAD CODE"); return; }

                        string pathHeader = headers.ContainsKey("X-LanExpress-Path") ? headers["X-LanExpress-Path"] : QueryValue(first, "path");
                        // If unescaping fails, the raw value is kept and SafePath still validates
                        // it.
                        try { pathHeader = Uri.UnescapeDataString(pathHeader); } catch { }
                        string rel; string full; string perr;
                        // SafePath both rejects unsafe paths and produces the absolute target path
                        // under the save root.
                        if (!SafePath(pathHeader, out full, out perr)) { SendText(ns, 400, perr); return; }
                        rel = pathHeader;

                        // mkdir writes no file; CreateDirectory also succeeds when the folder
                        // already exists.
                        if (isMkdir)
                        { Directory.CreateDirectory(full); SendText(ns, 200, "OK"); return; }

                        long filelen = 0;
                        // A missing, non-numeric or negative Content-Length is refused; a length
                        // of 0 produces an empty file.
                        if (!headers.ContainsKey("Content-Length") || !long.TryParse(headers["Content-Length"], out filelen) || filelen < 0)
                        { SendText(ns, 411, "LENGTH REQUIRED"); return; }

                        string parent = Path.GetDirectoryName(full);
                        // Missing parent folders are created so nested relative paths can be
                        // uploaded without a separate mkdir.
                        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                        // Save under a unique name first. CreateNew is atomic, so concurrent uploads with the same
                        // name don't clobber each other; the name is then reserved under commitLock before the final rename.
                        string tmp = full + "." + Guid.NewGuid().ToString("N") + ".part";
                        long copied = 0;
                        try
                        {
                            byte[] buf = new byte[1024 * 1024];
                            // CreateNew fails if the name exists, and the GUID in the temporary
                            // name makes a clash between concurrent uploads unlikely.
                            using (var outFile = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                while (copied < filelen)
                                {
                                    // running is checked before each chunk so Stop aborts an
                                    // upload even when data is still arriving.
                                    if (!running) throw new IOException("接收端已停止");
                                    int want = (int)Math.Min(buf.Length, filelen - copied);
                                    int r = ns.Read(buf, 0, want);
                                    // A closed connection before Content-Length bytes have arrived
                                    // throws, and the catch below deletes the temporary file.
                                    if (r <= 0) throw new IOException("连接中断，已收 " + copied + " / " + filelen);
                                    outFile.Write(buf, 0, r);
                                    copied += r;
                                }
                            }
                            string dest;
                            // commitLock is static, so the free-name check and the move are
                            // serialized across all receiver instances in the process.
                            lock (commitLock)
                            {
                                dest = UniqueDestination(full);   // never overwrite: next free name
                                File.Move(tmp, dest);
                            }
                            // The comparison ignores case, matching Windows paths, so the log line
                            // appears only when a different name was used.
                            if (!string.Equals(dest, full, StringComparison.OrdinalIgnoreCase) && Log != null)
                                Log("同名文件已存在，接收为：" + Path.GetFileName(dest));
                            // The saved file's time is set to the receive time, not to the
                            // sender's modification time.
                            try { File.SetLastWriteTime(dest, DateTime.Now); } catch { }
                            if (Log != null) Log("已接收：" + rel + "（" + MainForm.Human(filelen) + "）");
                            // The reply tells the sender how many body bytes were stored.
                            SendText(ns, 200, "OK " + copied);
                        }
                        catch
                        {
                            // don't leave a stray temp file behind (e.g. peer hung up mid-upload)
                            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                            // The exception is rethrown after cleanup so the outer handler logs
                            // it.
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logging is wrapped so that a failing log callback cannot escape the handler
                    // thread.
                    try { if (Log != null) Log("接收失败：" + ex.Message); } catch { }
                }
            }
            finally
            {
                // This runs after the using block has closed the client, on success, on early
                // return and on exception.
                lock (clientsLock) { try { clients.Remove(client); } catch { } }
            }
        }

        // Serializes the name check+reserve so concurrent uploads with the same name never clobber each other.
        static readonly object commitLock = new object();
        // First free name: "a.txt" -> if taken, "a (1).txt", "a (2).txt", ... (For folders: "x" -> "x (1)".)
        // A short random suffix is the final fallback so this never throws/blocks if every slot is taken.
        static string UniqueDestination(string full)
        {
            // Both files and folders count as taken. Example: with "a.txt" and "a (1).txt"
            // present, the result is "a (2).txt".
            if (!File.Exists(full) && !Directory.Exists(full)) return full;
            string dir = Path.GetDirectoryName(full);
            string n = Path.GetFileNameWithoutExtension(full);
            string e = Path.GetExtension(full);
            for (int i = 1; i < 10000; i++)
            {
                string cand = Path.Combine(dir, n + " (" + i + ")" + e);
                if (!File.Exists(cand) && !Directory.Exists(cand)) return cand;
            }
            // Pathological case (10k siblings with the same name): unique name via GUID, never loops unbounded
            return Path.Combine(dir, n + " (" + Guid.NewGuid().ToString("N").Substring(0, 8) + ")" + e);
        }

        // Validate the client-supplied path against the save root; reject traversal.
        bool SafePath(string rel, out string full, out string error)
        {
            // full is set to empty at the start, so it is only meaningful when the method returns
            // true.
            full = ""; error = "";
            rel = (rel ?? "").Replace('\\', '/').Trim();
            // Backslashes are normalized first, so both separators are split the same way.
            if (rel == "") { error = "EMPTY PATH"; return false; }
            foreach (var seg in rel.Split('/'))
            {
                // Empty segments come from a leading slash or a doubled slash; those, "." and ".."
                // are rejected before any path is combined.
                if (seg == "" || seg == "." || seg == "..") { error = "BAD PATH"; return false; }
                if (seg.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { error = "BAD PATH"; return false; }
            }
            // The trailing separator stops a sibling folder from passing the prefix test. Example:
            // root "C:\\Save" becomes "C:\\Save\\", which "C:\\Save2\\x" does not start with.
            string basePath = Path.GetFullPath(SaveRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            full = Path.GetFullPath(Path.Combine(basePath, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The prefix test runs on the fully resolved path as a second check after the segment
            // rules.
            if (!full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) { error = "BAD PATH"; return false; }
            return true;
        }

        static string QueryValue(string firstLine, string key)
        {
            // parse the request line, e.g. "POST /upload?code=1234&path=a%2Fb HTTP/1.1"
            int q = firstLine.IndexOf('?');
            // A request line without "?" has no query, so every key is reported as absent with "".
            if (q < 0) return "";
            string qs = firstLine.Substring(q + 1);
            // The query stops at the first space, which leaves out the " HTTP/1.1" suffix.
            int end = qs.IndexOf(' ');
            if (end >= 0) qs = qs.Substring(0, end);
            foreach (var kv in qs.Split('&'))
            {
                int eq = kv.IndexOf('=');
                // Pairs with no "=" or an empty key are skipped.
                if (eq <= 0) continue;
                // Key matching ignores case, and the first matching pair wins.
                if (string.Equals(kv.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase))
                {
                    string v = kv.Substring(eq + 1);
                    // The value is percent-decoded, and the raw text is returned if decoding
                    // fails.
                    try { return Uri.UnescapeDataString(v); } catch { return v; }
                }
            }
            return "";
        }

        static void SendText(System.Net.Sockets.NetworkStream ns, int code, string text, string type = "text/plain; charset=utf-8")
        {
            try
            {
                byte[] body = System.Text.Encoding.UTF8.GetBytes(text ?? "");
                // Only 200, 403 and 404 have their own reason phrases; every other code, including
                // 400 and 411, is sent as "Bad Request".
                string statusText = code == 200 ? "OK" : (code == 403 ? "Forbidden" : (code == 404 ? "Not Found" : "Bad Request"));
                // Connection: close with an exact Content-Length lets the client read the whole
                // body, and HandleClient closes the socket afterwards.
                string head = "HTTP/1.1 " + code + " " + statusText + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                byte[] h = System.Text.Encoding.ASCII.GetBytes(head);
                ns.Write(h, 0, h.Length);
                ns.Write(body, 0, body.Length);
                // Write failures are swallowed because the peer may already be gone and the
                // handler is about to close anyway.
                ns.Flush();
            }
            catch { }
        }
    }

    // -------- UDP discovery (desktop finds receivers on the LAN) --------
    public class LanDiscoveryResponder : IDisposable
    {
        /// <summary>
        /// LanDiscovery sends its requests to this port.
        /// </summary>
        public const int DiscoverPort = 50555;
        /// <summary>
        /// Only datagrams that equal this exact text get a reply.
        /// </summary>
        public const string Magic = "LANEXPRESS_DISCOVER_V1";
        System.Net.Sockets.UdpClient udp;
        Thread th;
        volatile bool running;
        /// <summary>
        /// The receiver port is read through a callback so each reply reports the receiver's
        /// current port.
        /// </summary>
        Func<int> receiverPort;
        public LanDiscoveryResponder(Func<int> recvPort) { receiverPort = recvPort; }

        public bool Start()
        {
            try
            {
                udp = new System.Net.Sockets.UdpClient();
                // ReuseAddress is set before Bind so the discovery port can be bound even when
                // another socket already uses it.
                udp.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
                // Binding to any address on the fixed port receives broadcasts from every
                // interface.
                udp.Client.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, DiscoverPort));
                udp.EnableBroadcast = true;
                running = true;
                th = new Thread(Loop) { IsBackground = true };
                th.Start();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Closing the socket makes the blocked Receive in Loop throw, and Loop then sees
        /// running=false and exits.
        /// </summary>
        public void Dispose() { running = false; try { if (udp != null) udp.Close(); } catch { } udp = null; }

        void Loop()
        {
            var any = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
            while (running)
            {
                try
                {
                    // Receive fills any with the sender's endpoint, which is used below both for
                    // picking a local address and as the reply target.
                    byte[] data = udp.Receive(ref any);
                    string msg = System.Text.Encoding.UTF8.GetString(data);
                    if (msg != Magic) continue;
                    int port = 0;
                    // A missing callback or one that throws reports port 0.
                    try { port = receiverPort == null ? 0 : receiverPort(); } catch { }
                    // reply: LANEXPRESS|Name|LocalIP|ReceiverPort   (no code: client re-requests pairing)
                    string reply = "LANEXPRESS|" + System.Environment.MachineName + "|" + LocalIpFor(any.Address) + "|" + port;
                    byte[] rd = System.Text.Encoding.UTF8.GetBytes(reply);
                    // The reply goes straight back to the requesting endpoint rather than being
                    // broadcast.
                    udp.Send(rd, rd.Length, any);
                }
                catch { if (!running) break; }
            }
        }

        static string LocalIpFor(System.Net.IPAddress peer)
        {
            try
            {
                // The socket is IPv4-only, so an IPv6 peer address makes Connect throw and the
                // loopback fallback is returned.
                using (var s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends nothing; it only makes the OS choose the local
                    // address it would route to this peer from, which is then reported as
                    // reachable.
                    s.Connect(peer, 9);
                    var ep = (System.Net.IPEndPoint)s.LocalEndPoint;
                    return ep.Address.ToString();
                }
            }
            catch { return "127.0.0.1"; }
        }
    }

    public static class LanDiscovery
    {
        // Send discovery on all IPv4 broadcast addresses, collect replies until timeout.
        public static List<string[]> Discover(int timeoutMs)
        {
            var results = new List<string[]>();
            // Replies are de-duplicated by the reported IP, so a host answering through several
            // broadcast addresses appears once.
            var seen = new HashSet<string>();
            try
            {
                using (var udp = new System.Net.Sockets.UdpClient())
                {
                    udp.EnableBroadcast = true;
                    // The 300 ms receive timeout lets the loop recheck the deadline; each timeout
                    // is a SocketException, which is caught and ignored.
                    udp.Client.ReceiveTimeout = 300;
                    byte[] msg = System.Text.Encoding.UTF8.GetBytes("LANEXPRESS_DISCOVER_V1");
                    // Send failures on one broadcast address are ignored so the remaining
                    // addresses are still tried.
                    foreach (var ba in Broadcasts())
                    { try { udp.Send(msg, msg.Length, new System.Net.IPEndPoint(ba, 50555)); } catch { } }
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                    while (DateTime.UtcNow < deadline)
                    {
                        try
                        {
                            var any = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                            byte[] data = udp.Receive(ref any);
                            string reply = System.Text.Encoding.UTF8.GetString(data);
                            var parts = reply.Split('|');
                            // Each result is the split reply: marker, machine name, IP and port,
                            // with any extra fields kept.
                            if (parts.Length < 4 || parts[0] != "LANEXPRESS") continue;
                            if (seen.Contains(parts[2])) continue;
                            seen.Add(parts[2]);
                            results.Add(parts);
                        }
                        catch (System.Net.Sockets.SocketException) { }
                    }
                }
            }
            catch { }
            return results;
        }

        static List<System.Net.IPAddress> Broadcasts()
        {
            var list = new List<System.Net.IPAddress>();
            // The limited broadcast address is always sent to first, whatever the interface scan
            // below finds.
            list.Add(System.Net.IPAddress.Broadcast);
            try
            {
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are not up are skipped, and so are non-IPv4 addresses,
                    // because their masks do not fit the 4-byte calculation.
                    if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        var ip = ua.Address.GetAddressBytes();
                        var mask = ua.IPv4Mask.GetAddressBytes();
                        if (mask.Length != 4) continue;
                        var b = new byte[4];
                        for (int i = 0; i < 4; i++) b[i] = (byte)(ip[i] | (mask[i] ^ 255));
                        var bcast = new System.Net.IPAddress(b);
                        // A subnet broadcast shared by several addresses or interfaces is added
                        // only once.
                        bool dup = false; foreach (var x in list) if (x.Equals(bcast)) dup = true;
                        if (!dup) list.Add(bcast);
                    }
                }
            }
            catch { }
            return list;
        }
    }
}
