/*
 * Defines plain records for remote directory entries and benchmark results, plus an SMB transport
 * that performs every file operation through ordinary System.IO calls on a UNC path built from
 * host and share. Relative paths given with forward or back slashes are mapped under that UNC root
 * by Map. Connect mounts the share once through NetUtil.Mount; the other members do not check the
 * mounted flag, so callers need to Connect first. Lookups swallow errors and return -1,
 * DateTime.MinValue or an empty or shortened list, while OpenRead and OpenWrite let IO exceptions
 * reach the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace LanTransfer
{
    public class BenchResult
    {
        public string Protocol = "";
        public bool Ok;
        public string Error = "";
        public double Big, Small, StatMs;
        /// <summary>
        /// Big is in MB/s, Small in files per second and StatMs in milliseconds, as the format
        /// string labels them; when Ok is false only the error text is shown.
        /// </summary>
        public string Summary()
        {
            if (!Ok) return Protocol + " 不可用：" + Error;
            return string.Format("{0}：大文件 {1:0.00} MB/s，小文件 {2:0.0} 个/s，往返 {3:0} ms",
                Protocol, Big, Small, StatMs);
        }
    }

    public class SmbTransport : ITransport
    {
        public string Host, Share, User, Pwd;
        public string Unc;
        public Action<string> Log;
        private bool mounted;
        public SmbTransport(string host, string share, string user, string pwd, Action<string> log)
        { Host = host; Share = share; User = user; Pwd = pwd; Log = log; Unc = @"\\" + host + @"\" + share; }
        public string Name { get { return "SMB"; } }
        public bool CanResume { get { return true; } }
        public bool CanParallel { get { return true; } }
        /// <summary>
        /// Null or empty maps to the share root; otherwise slashes become backslashes and outer
        /// backslashes are trimmed, so "/a/b/" on \\h\s gives \\h\s\a\b.
        /// </summary>
        string Map(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return Unc;
            return Unc + @"\" + rel.Replace('/', '\\').Trim('\\');
        }
        public void Connect()
        {
            // A successful mount makes later calls no-ops; a failed one leaves mounted false, so
            // the next Connect tries again.
            if (mounted) return;
            string err;
            if (!NetUtil.Mount(Host, Share, User, Pwd, out err, Log))
                throw new IOException("SMB 连接失败：" + err);
            mounted = true;
        }
        public void MkDir(string rel) { Directory.CreateDirectory(Map(rel)); }
        public bool Exists(string rel) { string p = Map(rel); return Directory.Exists(p) || File.Exists(p); }
        public long Stat(string rel)
        {
            // -1 covers missing files, access errors and directories, because FileInfo.Exists is
            // false for a directory path.
            try { var fi = new FileInfo(Map(rel)); return fi.Exists ? fi.Length : -1; }
            catch { return -1; }
        }
        public DateTime StatTime(string rel)
        {
            try { return File.GetLastWriteTimeUtc(Map(rel)); }
            catch { return DateTime.MinValue; }
        }
        public List<RemoteItem> List(string rel)
        {
            var r = new List<RemoteItem>();
            string full = Map(rel);
            try
            {
                // Enumeration is lazy, so a failure partway through ends in the outer catch and
                // returns the entries collected so far.
                foreach (var p in Directory.EnumerateFileSystemEntries(full))
                {
                    // A single entry that vanishes or can't be read is skipped instead of aborting
                    // the listing.
                    try
                    {
                        var a = File.GetAttributes(p);
                        var it = new RemoteItem { Name = Path.GetFileName(p), IsDir = (a & FileAttributes.Directory) != 0 };
                        // Modified is local time here, whereas StatTime returns UTC.
                        if (!it.IsDir) { var fi = new FileInfo(p); it.Size = fi.Length; it.Modified = fi.LastWriteTime; }
                        else { it.Modified = Directory.GetLastWriteTime(p); }
                        r.Add(it);
                    }
                    catch { }
                }
            }
            catch { }
            return r;
        }
        public Stream OpenRead(string rel, long offset)
        {
            // 1 MB buffer with a sequential-scan hint; FileShare.ReadWrite lets other processes
            // keep the file open while it is read.
            var fs = new FileStream(Map(rel), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1048576, FileOptions.SequentialScan);
            if (offset > 0) fs.Seek(offset, SeekOrigin.Begin);
            return fs;
        }
        public Stream OpenWrite(string rel, long offset)
        {
            FileStream fs;
            // A positive offset resumes: the file must already exist, and it is not truncated, so
            // bytes beyond the offset stay until overwritten. Zero or negative creates or
            // truncates.
            if (offset > 0)
            {
                fs = new FileStream(Map(rel), FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1048576, FileOptions.SequentialScan);
                fs.Seek(offset, SeekOrigin.Begin);
            }
            else
            {
                fs = new FileStream(Map(rel), FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 1048576, FileOptions.SequentialScan);
            }
            return fs;
        }
        /// <summary>
        /// Failures are ignored, so a missing timestamp never fails a transfer.
        /// </summary>
        public void SetModified(string rel, DateTime utc) { try { File.SetLastWriteTimeUtc(Map(rel), utc); } catch { } }
        public void Delete(string rel) { try { File.Delete(Map(rel)); } catch { } }
        /// <summary>
        /// Nothing is released and the share stays mounted.
        /// </summary>
        public void Dispose() { }
    }
}
