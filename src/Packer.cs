/*
 * Packs the selected files and folders into one zip or tar archive in the pack cache (tmp under
 * the settings folder), so that many small files travel as one. Folders keep their own name as
 * the top entry, empty folders are kept, links are not followed. Progress is the share of source
 * bytes written; a cancel deletes the unfinished archive and throws OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LanTransfer
{
    public static class Packer
    {
        public static string Pack(List<string> items, string fmt, Action<double> progress, Func<bool> cancel)
        {
            // entry name -> source file, or null for a folder entry
            List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();
            long total = 0;
            foreach (string item in items)
            {
                if (Directory.Exists(item)) total += AddDir(item, PathUtil.RootName(item), entries);
                else if (File.Exists(item)) { entries.Add(new KeyValuePair<string, string>(Path.GetFileName(item), item)); total += new FileInfo(item).Length; }
            }
            if (entries.Count == 0) throw new IOException("选中的项目都已不存在");

            string dir = Path.Combine(Cfg.Dir, "tmp");
            Directory.CreateDirectory(dir);
            string name = PathUtil.RootName(items[0]) + (items.Count > 1 ? "等" + items.Count + "项" : "");
            string archive = Path.Combine(dir, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (fmt == "tar" ? ".tar" : ".zip"));
            long done = 0;
            byte[] buf = new byte[1 << 20];
            // Copies one source file into the archive stream, reporting and checking for cancel
            // after every block.
            Action<string, Stream> copy = (src, dst) =>
            {
                using (FileStream fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (cancel != null && cancel()) throw new OperationCanceledException("已取消打包");
                        dst.Write(buf, 0, n);
                        done += n;
                        if (progress != null) progress(total > 0 ? done * 100.0 / total : 100);
                    }
                }
            };
            try
            {
                using (FileStream outFile = new FileStream(archive, FileMode.CreateNew, FileAccess.Write))
                {
                    if (fmt == "tar") WriteTar(outFile, entries, copy);
                    else
                        using (ZipArchive zip = new ZipArchive(outFile, ZipArchiveMode.Create, true, Encoding.UTF8))
                            foreach (KeyValuePair<string, string> e in entries)
                            {
                                if (e.Value == null) { zip.CreateEntry(e.Key + "/"); continue; }
                                ZipArchiveEntry ze = zip.CreateEntry(e.Key, CompressionLevel.Fastest);
                                ze.LastWriteTime = File.GetLastWriteTime(e.Value);
                                using (Stream s = ze.Open()) copy(e.Value, s);
                            }
                }
            }
            catch
            {
                try { File.Delete(archive); } catch { }
                throw;
            }
            if (progress != null) progress(100);
            return archive;
        }

        /// <summary>Adds the folder and everything below it; returns the bytes of its files.</summary>
        static long AddDir(string dir, string rel, List<KeyValuePair<string, string>> entries)
        {
            if (PathUtil.IsReparsePoint(dir)) return 0;
            entries.Add(new KeyValuePair<string, string>(rel, null));
            long bytes = 0;
            foreach (string f in Directory.GetFiles(dir))
            {
                if (PathUtil.IsReparsePoint(f)) continue;
                entries.Add(new KeyValuePair<string, string>(rel + "/" + Path.GetFileName(f), f));
                bytes += new FileInfo(f).Length;
            }
            foreach (string d in Directory.GetDirectories(dir)) bytes += AddDir(d, rel + "/" + Path.GetFileName(d), entries);
            return bytes;
        }

        // ---- tar (POSIX ustar; names over 100 bytes go in a GNU long-name record first) ----
        static void WriteTar(Stream o, List<KeyValuePair<string, string>> entries, Action<string, Stream> copy)
        {
            foreach (KeyValuePair<string, string> e in entries)
            {
                bool isDir = e.Value == null;
                string name = e.Key + (isDir ? "/" : "");
                long size = isDir ? 0 : new FileInfo(e.Value).Length;
                DateTime mtime = isDir ? DateTime.UtcNow : File.GetLastWriteTimeUtc(e.Value);
                byte[] nb = Encoding.UTF8.GetBytes(name);
                if (nb.Length > 100)
                {
                    o.Write(TarHeader("././@LongLink", nb.Length + 1, 'L', DateTime.UtcNow), 0, 512);
                    o.Write(nb, 0, nb.Length);
                    Pad(o, nb.Length, true);
                }
                o.Write(TarHeader(name, size, isDir ? '5' : '0', mtime), 0, 512);
                if (isDir) continue;
                long before = o.Position;
                copy(e.Value, o);
                if (o.Position - before != size) throw new IOException("文件在打包时被改动：" + e.Value);
                Pad(o, size, false);
            }
            o.Write(new byte[1024], 0, 1024);
        }

        /// <summary>Fills up to the next 512-byte block; the long name also needs its closing zero byte.</summary>
        static void Pad(Stream o, long written, bool nulTerminated)
        {
            long len = written + (nulTerminated ? 1 : 0);
            int pad = (int)((512 - len % 512) % 512) + (nulTerminated ? 1 : 0);
            o.Write(new byte[pad], 0, pad);
        }

        static byte[] TarHeader(string name, long size, char type, DateTime mtimeUtc)
        {
            byte[] h = new byte[512];
            byte[] nb = Encoding.UTF8.GetBytes(name);
            Array.Copy(nb, h, Math.Min(100, nb.Length));
            Octal(h, 100, 8, type == '5' ? 493 : 420);   // mode 0755 / 0644
            Octal(h, 108, 8, 0);
            Octal(h, 116, 8, 0);
            Octal(h, 124, 12, size);
            Octal(h, 136, 12, (long)(mtimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
            h[156] = (byte)type;
            Encoding.ASCII.GetBytes("ustar\0" + "00").CopyTo(h, 257);
            // The checksum is taken with its own field filled with spaces.
            for (int i = 148; i < 156; i++) h[i] = (byte)' ';
            long sum = 0;
            foreach (byte b in h) sum += b;
            Octal(h, 148, 7, sum);
            h[154] = 0;
            return h;
        }

        static void Octal(byte[] h, int at, int len, long v)
        {
            string s = Convert.ToString(v, 8).PadLeft(len - 1, '0');
            Encoding.ASCII.GetBytes(s).CopyTo(h, at);
        }
    }
}
