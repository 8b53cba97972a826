/*
 * Runs a list of copy tasks one after another on the thread that calls Run, while a background
 * thread reports progress. Run sends single files to CopyOneFile, which tries each transport of a
 * failover chain through FileCopier or does a local copy with resume, and sends directories to a
 * robocopy process. The copy code and the Watch thread share copiedBytes, current, curPct,
 * busyName, taskStart and the stopped flag. Watch adds the recorded totals of finished tasks to a
 * live estimate for the current task, then raises OnProgress with percent, smoothed speed and ETA.
 * Stop and Pause work through the shared FlowControl settings and by killing the robocopy process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace LanTransfer
{
    public class CopyEngine
    {
        /// <summary>
        /// Handled in list order. Run reads Size and Files for the totals and writes DoneBytes and
        /// DoneFiles back into each task; Watch uses those values for every task that is not the
        /// current one.
        /// </summary>
        public List<CopyTask> Tasks = new List<CopyTask>();

        /// <summary>
        /// Threads, Retry and WaitSec are only used as robocopy arguments: /MT is raised to at
        /// least 1, and /R and /W to at least 0.
        /// </summary>
        public int Threads = 8;
        public int Retry = 1;     // 失败重试次数
        public int WaitSec = 1;   // 重试间隔（秒）

        // 日志与进度回调
        public Action<string> Log;
        /// <summary>
        /// Invoked from the Watch background thread, not from the thread that calls Run, so a
        /// handler that updates controls has to marshal to the UI thread itself.
        /// </summary>
        public Action<ProgressInfo> OnProgress;

        // 进度自校准：目录任务的临时状态；逐文件复制本身已经自带精确进度。
        private Process proc;
        /// <summary>
        /// Volatile because Run, Stop and Watch run on different threads; Watch loops until this is
        /// set.
        /// </summary>
        private volatile bool stopped;
        /// <summary>
        /// The task Watch estimates live; ReferenceEquals picks it out of Tasks.
        /// </summary>
        private volatile CopyTask current;

        // 当前文件已复制字节数（原子计数）
        private long copiedBytes;
        /// <summary>
        /// True during file tasks, where copiedBytes is an exact count, so Watch uses it instead of
        /// scanning the destination.
        /// </summary>
        private volatile bool nativeCopy;
        /// <summary>
        /// Sum of task sizes, clamped to at least 1 because Watch divides by it.
        /// </summary>
        private long totalBytes;
        private long totalFiles;
        private volatile int curPct = -1;    // Robocopy 目录任务当前子任务的保守兜底百分比
        private volatile string busyName = "";  // 正在复制的目录（若有）
        /// <summary>
        /// Reset per task; Watch ignores destination size for the first 8 seconds after this time.
        /// </summary>
        private DateTime taskStart = DateTime.Now;

        // 冲突策略（传给 FileCopier）
        public int ConflictMode = 0;
        /// <summary>
        /// Passed, together with ConflictMode, only to the first transport in a failover chain.
        /// </summary>
        public Func<string, long, ConflictAction> OnConflict;

        public int SpeedKBps = 0;   // 0 = 不限速

        /// <summary>
        /// Run sets Ok, Stopped, Failed, Elapsed, Bytes and Files on this instance and returns it.
        /// </summary>
        public TransferResult Result = new TransferResult();

        public void Stop()
        {
            stopped = true;
            // Clearing Paused as well means a paused copy is released and can see the stop.
            FlowControl.Abort = true;   // 叫醒正在限速等待的大文件，免得取消后还要等它写完
            FlowControl.Paused = false;
            // Wrapped in try because the process can exit between the HasExited check and Kill.
            try { if (proc != null && !proc.HasExited) proc.Kill(); } catch { }
        }
        public void Pause(bool pause)
        {
            FlowControl.Paused = pause;
        }

        // 扫描目标对应物大小（确定进度条的大致刻度）
        private static long ScanDst(CopyTask t)
        {
            if (t.IsDir)
            {
                long b; int f, d; SizeScan.Scan(t.Dst, out b, out f, out d); return b;
            }
            
            try { return new FileInfo(t.DstFile).Length; } catch { return 0; }
        }
        /// <summary>
        /// Same idea as ScanDst but counts files: the scanned count for a directory, or 1 or 0
        /// depending on whether DstFile exists.
        /// </summary>
        private static int ScanDstFiles(CopyTask t)
        {
            if (t.IsDir) { long b; int f, d; SizeScan.Scan(t.Dst, out b, out f, out d); return f; }
            try { return System.IO.File.Exists(t.DstFile) ? 1 : 0; } catch { return 0; }
        }

        public TransferResult Run()
        {
            var start = DateTime.Now;

            // Reset comes first so that the limit from SpeedKBps is not lost.
            FlowControl.Reset();
            FlowControl.LimitKBps = SpeedKBps;

            totalBytes = 0; totalFiles = 0;
            foreach (var t in Tasks) { totalBytes += t.Size; totalFiles += t.Files; }
            // With empty or zero-sized tasks the total becomes 1, so Watch's percent calculation
            // cannot divide by zero.
            if (totalBytes <= 0) totalBytes = 1;

            // Background thread, so it cannot keep the process alive; it ends when stopped is set
            // in the finally block.
            var watcher = new Thread(Watch);
            watcher.IsBackground = true;
            watcher.Start();

            try
            {
                long curDone = 0; int curFiles = 0;
                foreach (var t in Tasks)
                {
                    // Checked between tasks; a task already in progress notices Stop on its own.
                    if (stopped) { Result.Stopped = true; break; }
                    current = t;
                    taskStart = DateTime.Now;
                    if (!t.IsDir)
                    {
                        // 文件级任务由 CopyOneFile 处理：远端走 FileCopier 换路链，本地盘直接复制。
                        nativeCopy = true;
                        // Cleared before current starts copying, so Watch does not show the
                        // previous file's count against the new task.
                        Interlocked.Exchange(ref copiedBytes, 0);
                        int rc = CopyOneFile(t);
                        // Keeps any earlier DoneBytes and caps the count at Size. Example: Size
                        // 100, counter 120 gives DoneBytes 100 and DoneFiles 1.
                        t.DoneBytes = Math.Max(t.DoneBytes, Math.Min(Interlocked.Read(ref copiedBytes), t.Size));
                        t.DoneFiles = t.DoneBytes >= t.Size ? 1 : 0;
                        curDone += t.DoneBytes;
                        curFiles += t.DoneFiles;
                        // CopyOneFile returns 5 on cancel, 0 when copied, 1 when skipped and 8 on
                        // failure, which follows robocopy's rule that a code of 8 or more means
                        // failure.
                        if (rc == 5) { Result.Stopped = true; break; }
                        // A failure caused by Stop is not recorded as a failed item.
                        if (rc >= 8 && !stopped)
                        {
                            Result.Ok = false;
                            Result.Failed.Add(t.Src);
                            if (Log != null) Log("复制失败：" + t.Src);
                        }
                        continue;
                    }
                    // 目录任务继续交给 Robocopy，沿用 /MT 多线程语义。
                    nativeCopy = false;
                    // The destination is scanned before and after robocopy, and the larger result
                    // is kept. Files that were already present therefore count as done, even if
                    // robocopy skips them.
                    long now = Math.Min(ScanDst(t), t.Size);
                    int nowF = Math.Min(ScanDstFiles(t), t.Files);
                    int rcode = RunRobocopy(t);
                    long fin = Math.Min(ScanDst(t), t.Size);
                    int finF = Math.Min(ScanDstFiles(t), t.Files);
                    // Robocopy 可能跳过已存在但大小时间相同的文件，用真实扫描结果兜底修正。
                    t.DoneBytes = Math.Max(now, fin);
                    t.DoneFiles = Math.Max(nowF, finF);
                    curDone += t.DoneBytes;
                    curFiles += t.DoneFiles;
                    if (rcode >= 8 && !stopped)
                    {
                        Result.Ok = false;
                        Result.Failed.Add(t.Src + "（目录）");
                    }
                    if (Log != null && rcode >= 8) Log("robocopy 退出码 " + rcode + "，存在失败项");
                }

                // Elapsed covers the whole run, including the time spent scanning.
                Result.Elapsed = (DateTime.Now - start).TotalSeconds;
                Result.Bytes = curDone;
                Result.Files = curFiles;
                // A stopped run is never reported as Ok.
                if (Result.Stopped) Result.Ok = false;
                return Result;
            }
            finally
            {
                // 无论成功、失败还是停止，都让进度线程退出。
                stopped = true;
                // Setting stopped above ends the Watch loop; Join waits at most 1.5 s so that a
                // slow scan cannot hold up the return.
                try { watcher.Join(1500); } catch { }
                try { if (proc != null && !proc.HasExited) proc.Kill(); } catch { }
            }
        }

        // 通过目标大小 + 当前文件的进度推算字节与文件数
        private void Watch()
        {
            // Normal delay between rounds; it is lengthened when a round itself is slow.
            const int idleSnooze = 1200;   // 闲时采样节拍（毫秒）
            DateTime lastSample = DateTime.Now;
            long lastBytes = 0;
            double ewmaSpeed = 0;
            DateTime nextScanAt = DateTime.MinValue;
            // 上一次为正在复制的项扫得的目标大小/文件数（非扫描轮次复用）
            long busyBytes = 0; int busyFiles = 0;

            while (!stopped)
            {
                long doneBytes = 0; int doneFiles = 0;

                var cur = current;
                var scanStart = DateTime.Now;
                // Destination scans are costly, so they run at most once every 5 seconds; rounds
                // in between reuse busyBytes and busyFiles.
                bool doScan = DateTime.Now >= nextScanAt;

                foreach (var t in Tasks)
                {
                    // current is read once into cur, so the whole round works with the same task
                    // even if Run moves on.
                    if (cur != null && ReferenceEquals(t, cur))
                    {
                        int fp = curPct; // 0..100，-1 = 无该值
                        if (nativeCopy && !t.IsDir)
                        {
                            // Exact path: the byte count comes from CopyOneFile's progress
                            // callback or copy loop.
                            long d = Math.Min(Interlocked.Read(ref copiedBytes), t.Size);
                            doneBytes += d;
                            doneFiles += d >= t.Size ? 1 : 0;
                        }
                        else if (fp >= 0 && !t.IsDir)
                        {
                            // Percent from robocopy output applied to the file size. Example: Size
                            // 1000 and 37% give 370.
                            doneBytes += (long)(t.Size * Math.Min(100, fp) / 100.0);
                            doneFiles += fp >= 100 ? 1 : 0;
                        }
                        else if (doScan)
                        {
                            // 百分比不可用时按目标扫描估算；扫描结果只用于进度显示。
                            if (t.IsDir)
                            {
                                long raw; int raf; string nm; long partial;
                                SizeScan.ScanSettled(t.Dst, 10, out raw, out raf, out nm, out partial);
                                busyName = nm;
                                // Settled bytes plus robocopy's percent of the partly copied file,
                                // capped at Size. Example: raw 400, partial 100, fp 50 gives 450.
                                busyBytes = Math.Min(t.Size, raw + (fp >= 0 ? (long)(partial * Math.Min(100, fp) / 100.0) : 0));
                                busyFiles = Math.Min(t.Files, raf);
                            }
                            else
                            {
                                // 文件级复制在前 8 秒往往还在系统/目标写缓存中，不能把目标文件系统的缓存增长当成真实写入；
                                // 否则进度会卡在假的 99%，直到 robocopy 真正完成文件才回到 100%。
                                if ((DateTime.Now - taskStart).TotalSeconds < 8)
                                {
                                    // During this window the file's progress is reported as zero.
                                    busyBytes = 0; busyFiles = 0;
                                }
                                else
                                {
                                    long raw = ScanDst(t);
                                    busyBytes = Math.Min(t.Size, raw);
                                    busyFiles = raw >= t.Size ? 1 : 0;
                                }
                            }
                            // The result is saved in busyBytes and busyFiles, so non-scan rounds
                            // report the same figures.
                            doneBytes += busyBytes; doneFiles += busyFiles;
                        }
                        else { doneBytes += busyBytes; doneFiles += busyFiles; }
                    }
                    else
                    {
                        // Finished tasks, and tasks not yet started, add whatever Run has recorded
                        // for them.
                        doneBytes += t.DoneBytes;
                        doneFiles += t.DoneFiles;
                    }
                }
                if (doScan) nextScanAt = DateTime.Now.AddSeconds(5);

                DateTime now2 = DateTime.Now;
                // The floor of 1 ms avoids dividing by zero when two samples fall very close
                // together.
                double dt = Math.Max(0.001, (now2 - lastSample).TotalSeconds);
                double instSpeed = (doneBytes - lastBytes) / dt;
                // When progress goes backwards (for example when the counter is reset for a new
                // file), the speed is left unchanged. Otherwise it is smoothed: previous 100 and
                // instant 200 give 0.6*100+0.4*200 = 140 B/s.
                if (doneBytes >= lastBytes)
                    ewmaSpeed = ewmaSpeed <= 0 ? instSpeed : 0.6 * ewmaSpeed + 0.4 * instSpeed;
                lastSample = now2; lastBytes = doneBytes;

                var info = new ProgressInfo();
                info.DoneBytes = doneBytes;
                info.TotalBytes = totalBytes;
                info.DoneFiles = doneFiles;
                info.TotalFiles = (int)totalFiles;
                // Example: 50 of 200 bytes gives 25; the value is capped at 100.
                info.Percent = Math.Min(100, doneBytes * 100.0 / totalBytes);
                info.Speed = ewmaSpeed;
                // ETA is shown only above about 5000 B/s, because a very small speed would give a
                // huge, unsteady estimate.
                info.Eta = ewmaSpeed > 5000 ? (totalBytes - doneBytes) / ewmaSpeed : 0;
                // 文件任务本身就是精确进度；目录任务（或尚无当前任务）时标记为近似值。
                info.Approx = cur == null || cur.IsDir;
                // 当前正在传输的项名（文件或目录）
                try
                {
                    // Prefers the directory item reported by the last scan, and otherwise uses the
                    // last path segment of the source; TrimEnd lets a folder path that ends in a
                    // backslash still yield a name.
                    if (cur == null) info.CurrentName = "";
                    else if (!string.IsNullOrEmpty(busyName)) info.CurrentName = busyName;
                    else info.CurrentName = Path.GetFileName(cur.Src.TrimEnd('\\'));
                }
                catch { info.CurrentName = ""; }
                // 写盘标志：仅非目录任务且已有百分比时置位。
                info.Writing = false;
                try
                {
                    // curPct is set only by robocopy output, so this stays false while CopyOneFile
                    // is running.
                    if (cur != null) info.Writing = curPct >= 0 && !cur.IsDir;
                }
                catch { }
                if (OnProgress != null) OnProgress(info);

                // 本轮耗时超过 1 秒时按耗时两倍退避（上限 10 秒）；目录扫描每 5 秒最多一次。
                int sleep = idleSnooze;
                {
                    double scanMs = (DateTime.Now - scanStart).TotalMilliseconds;
                    // Example: a 1500 ms round sleeps 3000 ms, and a 6000 ms round is capped at
                    // 10000 ms.
                    if (scanMs > 1000) sleep = (int)Math.Min(10000, scanMs * 2);
                }
                Thread.Sleep(sleep);
            }
        }

        // 逐文件分块换路：FileCopier 先按本次候选协议逐个分块续传；该协议确实出错时，
        // 用下一个测速排名靠前的协议把**没传完的所有分块**接着补上（Robocopy 整目录 /E 会重新枚举，无法接续，只能逐文件重传）。
        public CopyEngine() { }

        // Host 用于查询测速排名
        public string Host;
        // 连接池：候选传输连接
        public List<ITransport> Pool;
        // 小文件为主时传给测速排名
        public bool ManySmall;

        // 候选顺序等于连接池里的测速排名；失败换路时所有状态都放在 FileCopier 的分块文件里持久化保存。
        private List<ITransport> BuildFailoverChain(ITransport first)
        {
            // Puts the task's own transport first, then pool members in speed-ranking order, then
            // any remaining non-FTP pool members, and moves SMB to the end. Example: first A,
            // ranking [SMB, B], pool [A, B, SMB, FTP] gives A, SMB, B, which then becomes A, B,
            // SMB.
            var chain = new List<ITransport>();
            if (first != null) chain.Add(first);
            if (Pool == null || Pool.Count == 0) return chain;

            // 按完整注册名把测速排名匹配到连接池里的实际连接。
            var ranked = BenchStore.RankedProtocols(Host, Pool, ManySmall);
            // Contains stops a transport from appearing twice, including the first one.
            foreach (var proto in ranked)
                foreach (var t in Pool)
                    if (t.Name == proto && !chain.Contains(t)) { chain.Add(t); break; }
            // 再补齐池里剩余连接（FTP 除外，保证测速没覆盖到的协议也能兜底）
            foreach (var t in Pool) if (t.Name != "FTP" && !chain.Contains(t)) chain.Add(t);
            // SMB 是最后的兼容兜底：如果没有更快的可用协议，就把它放到链尾（链首若已是它则保持）
            ITransport smb = null; foreach (var t in chain) if (t.Name == "SMB") { smb = t; break; }
            if (smb != null && chain[chain.Count - 1] != smb) { chain.Remove(smb); chain.Add(smb); }
            return chain;
        }

        // 单文件分块续传 + 换路链路：由 FileCopier 按候选逐个尝试；已写入部分按偏移续传。
        private int CopyOneFile(CopyTask t)
        {
            try
            {
                var fi = new FileInfo(t.Src);
                long total = fi.Length;
                Interlocked.Exchange(ref copiedBytes, 0);
                // A task that has a transport goes through the failover chain; a task without one
                // is copied locally below.
                if (t.T != null)
                {
                    if (Log != null) Log(string.Format("> {0} 复制 {1}（{2}{3}）", t.T.Name, fi.Name, MainForm.Human(total), t.Streams > 1 ? "，分块 " + t.Streams : ""));
                    var chain = BuildFailoverChain(t.T);
                    string lastErr = "";
                    for (int i = 0; i < chain.Count; i++)
                    {
                        var tr = chain[i];
                        if (i > 0 && Log != null)
                            Log(string.Format("[换协议] {0} 未能完成，改用 {1} 继续（已写入部分按偏移续传）", chain[i - 1].Name, tr.Name));
                        // More than one stream is used only when the transport reports
                        // CanParallel. The conflict policy applies only to the first attempt, so
                        // later attempts run with mode 0 and no callback.
                        var outcome = FileCopier.CopyFile(tr, t.Src, t.Rel, tr.CanParallel ? t.Streams : 1,
                            b => Interlocked.Exchange(ref copiedBytes, b), () => stopped, Log,
                            i == 0 ? ConflictMode : 0, i == 0 ? OnConflict : null);
                        // Cancellation ends the loop at once instead of trying the next transport.
                        if (outcome.Canceled) return 5;
                        if (outcome.Ok)
                        {
                            if (outcome.Skipped && Log != null) Log("同名文件已是最新，跳过：" + fi.Name);
                            if (i > 0 && Log != null) Log("[换协议] 由 " + tr.Name + " 完成传输");
                            // The counter is set to the full size on success, so a skipped file
                            // also shows as complete.
                            Interlocked.Exchange(ref copiedBytes, total);
                            return outcome.Skipped ? 1 : 0;
                        }
                        lastErr = outcome.Error;
                        if (Log != null) Log("[换协议] " + tr.Name + " 失败：" + NetError.Friendly(outcome.Error));
                        // A failure that happened during Stop returns the cancel code, so Run does
                        // not count it as failed.
                        if (stopped) return 5;
                    }
                    if (Log != null && chain.Count > 1) Log("[换协议] 所有候选协议均失败，该文件记为失败项。" + (lastErr == "" ? "" : ("（" + NetError.Friendly(lastErr) + "）")));
                    // Reached once every transport in the chain has failed, or when the chain is
                    // empty.
                    return 8;
                }
                // 本地磁盘不经过远端传输接口，由进程直接逐文件复制，支持断点续传。
                if (Log != null) Log(string.Format("> 复制 {0}（{1}）", fi.Name, MainForm.Human(total)));
                // Errors are ignored here; if the folder really cannot be created, opening the
                // output stream will throw and lead to return code 8.
                try { System.IO.Directory.CreateDirectory(t.Dst); } catch { }
                string dst = t.DstFile;
                long dstLen = 0;
                DateTime dstTime = DateTime.MinValue;
                bool exists = System.IO.File.Exists(dst);
                if (exists)
                {
                    var dfi = new FileInfo(dst);
                    dstLen = dfi.Length;
                    dstTime = dfi.LastWriteTimeUtc;
                }
                // 目标大小相同且修改时间相差不超过 2 秒：视为已是最新
                if (exists && dstLen == total && Math.Abs((dstTime - fi.LastWriteTimeUtc).TotalSeconds) <= 2)
                {
                    Interlocked.Exchange(ref copiedBytes, total);
                    if (Log != null) Log("同名文件已是最新，跳过：" + fi.Name);
                    return 1;
                }
                // Resumes only from a destination that is shorter than the source. Example: 300 MB
                // of 1 GB already present resumes at 300 MB. A destination that is empty, or not
                // shorter than the source, is rewritten from the start with FileMode.Create.
                long resume = exists && dstLen > 0 && dstLen < total ? dstLen : 0;
                if (resume > 0 && Log != null) Log(string.Format("断点续传：从 {0} / {1} 继续", MainForm.Human(resume), MainForm.Human(total)));
                const int cap = 1024 * 1024;
                using (var ins3 = new FileStream(t.Src, FileMode.Open, FileAccess.Read, FileShare.Read, cap, FileOptions.SequentialScan))
                using (var outs3 = new FileStream(dst, resume > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, cap, FileOptions.SequentialScan))
                {
                    // The source is moved to the same offset that Append writes at, so the two
                    // files stay aligned.
                    if (resume > 0) ins3.Seek(resume, SeekOrigin.Begin);
                    long Copied = resume;
                    Interlocked.Exchange(ref copiedBytes, resume);
                    var buf = new byte[cap];
                    void Flush3() { try { outs3.Flush(); } catch { } }
                    DateTime lastFlush3 = DateTime.Now;
                    while (true)
                    {
                        // Flushes what has been written, so a later run can resume from the
                        // destination length.
                        if (stopped) { Flush3(); return 5; }
                        int rn = ins3.Read(buf, 0, buf.Length); if (rn <= 0) break;
                        outs3.Write(buf, 0, rn); Copied += rn; Interlocked.Exchange(ref copiedBytes, Copied);
                        // Applies the speed limit and pause through FlowControl after every block
                        // of up to 1 MiB.
                        FlowControl.Wait(rn);
                        // Flushing about once a second limits how much written data sits only in
                        // buffers.
                        if ((DateTime.Now - lastFlush3).TotalSeconds >= 1) { Flush3(); lastFlush3 = DateTime.Now; }
                    }
                    outs3.Flush();
                    // A source that ends before its starting length counts as a failure, through
                    // the catch below.
                    if (Copied != total) throw new Exception(string.Format("源文件读取不完整：{0} / {1} 字节", Copied, total));
                }
                // Copying the source timestamp lets the 2-second check above skip this file next
                // time.
                try { System.IO.File.SetLastWriteTimeUtc(dst, fi.LastWriteTimeUtc); } catch { }
                Interlocked.Exchange(ref copiedBytes, total);
                return 0;
            }
            catch (Exception ex)
            {
                if (Log != null) Log("复制出错：" + NetError.Friendly(ex));
                // Any exception, including one from opening the source, becomes failure code 8.
                return 8;
            }
        }

        // 用 Robocopy 复制单个文件或目录；返回退出码
        private int RunRobocopy(CopyTask t)
        {
            string args;
            if (t.IsDir)
            {
                // /E copies subfolders including empty ones; /COPY:DAT and /DCOPY:DAT keep data,
                // attributes and timestamps.
                args = string.Format("\"{0}\" \"{1}\" /E /MT:{2} /R:{3} /W:{4} /DCOPY:DAT /COPY:DAT",
                    t.Src, t.Dst, Math.Max(1, Threads), Math.Max(0, Retry), Math.Max(0, WaitSec));
            }
            else
            {
                // robocopy takes a single file as source folder, destination folder and file name.
                args = string.Format("\"{0}\" \"{1}\" \"{2}\" /MT:{3} /R:{4} /W:{5} /COPY:DAT",
                    Path.GetDirectoryName(t.Src), t.Dst, Path.GetFileName(t.Src), Math.Max(1, Threads), Math.Max(0, Retry), Math.Max(0, WaitSec));
            }
            if (Log != null) Log("> robocopy " + args);

            // Reset before the process starts, so Watch does not use the previous task's percent
            // or item name.
            curPct = -1; busyName = "";

            var psi = new ProcessStartInfo("robocopy", args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // 重定向输出以解析百分比并转发日志
            psi.RedirectStandardOutput = true;
            // Sets how the redirected output is decoded before it is split into lines.
            psi.StandardOutputEncoding = Encoding.GetEncoding(936);
            proc = Process.Start(psi);
            try
            {
                ReadStream(proc.StandardOutput, (Action<string>)(s =>
                {
                    int p = ParsePercent(s);
                    // Only a higher percent is kept, so the displayed value never moves backwards
                    // within a task.
                    if (p >= 0) { if (p > curPct) curPct = p; }
                    else if (Log != null) Log(s);
                }));
                try { proc.WaitForExit(); } catch { }
                int rc = -1;
                try { rc = proc.ExitCode; } catch { }
                // -1 means the exit code could not be read.
                return rc;
            }
            finally
            {
                try { if (proc != null) proc.Dispose(); } catch { }
                proc = null;
            }
        }

        // 解析 robocopy NN%（行首）→ 0..100，否则 -1
        private static int ParsePercent(string s)
        {
            if (s == null) return -1;
            s = s.Trim();
            // Needs at least one character before a final '%'. Example: " 45.6% " becomes "45.6"
            // and returns 46, while "%" or "abc%" returns -1.
            if (s.Length < 2 || s[s.Length - 1] != '%') return -1;
            string num = s.Substring(0, s.Length - 1).Trim();
            double d;
            if (!double.TryParse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return -1;
            if (d < 0 || d > 100) return -1;
            // Math.Round uses banker's rounding, so 12.5 becomes 12.
            return (int)Math.Round(d);
        }

        // 自行读取输出流，按 \r 和 \n 切行。robocopy 的 NN% 只能当作多线程子任务进度，仅供目录任务兜底。
        private static void ReadStream(StreamReader sr, Action<string> log)
        {
            const int bufSize = 4096;
            var buf = new char[bufSize];
            var sb = new StringBuilder();
            int n;
            while ((n = sr.Read(buf, 0, bufSize)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    char c = buf[i];
                    // Treating '\r' as a line break splits robocopy's in-place progress updates
                    // into separate lines; blank lines are dropped.
                    if (c == '\r' || c == '\n')
                    {
                        if (sb.Length > 0)
                        {
                            string line = sb.ToString().Trim();
                            if (line.Length > 0 && log != null) log(line);
                            sb.Length = 0;
                        }
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
            }
            // The last text without a line break is still passed on, but it is not trimmed.
            if (sb.Length > 0 && log != null) log(sb.ToString());
        }
    }
}
