/*
 * Walks a directory tree with an explicit stack to total bytes, files and folders, or to total
 * only files that have stopped changing. Both walks skip reparse points, both for the starting
 * path and for entries found inside it. Errors on single entries or folders are swallowed, so
 * unreadable parts are simply left out of the totals. Each walk checks a deadline every 256 popped
 * folders; Scan reports when it was cut short, while ScanSettled returns its partial totals with
 * no flag.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanTransfer
{
    // sums size/file/dir counts and flags "source is being written" files recently modified.
    // uses a stack walk instead of recursion and skips reparse points (symlink/junction/hardlink)
    public static class SizeScan
    {
        // no deadline. returns root totals
        public static void Scan(string path, out long bytes, out int files, out int dirs)
        {
            bool cut;
            // DateTime.MaxValue can never be passed, so cut always stays false.
            Scan(path, out bytes, out files, out dirs, DateTime.MaxValue, out cut);
        }

        public static void Scan(string path, out long bytes, out int files, out int dirs, DateTime deadline, out bool cut)
        {
            bytes = 0;
            files = 0;
            dirs = 0;
            cut = false;
            Stack<string> stack = new Stack<string>();
            stack.Push(path);
            int seen = 0;
            while (stack.Count > 0)
            {
                // The test is true on the 256th, 512th and later pops, which keeps clock reads
                // rare on large trees.
                if ((++seen & 255) == 0 && DateTime.UtcNow > deadline)
                {
                    // cut=true: totals are partial
                    cut = true;
                    return;
                }

                string cur = stack.Pop();
                try
                {
                    // If the starting path is itself a junction or link, the walk finds nothing
                    // and all totals stay zero.
                    if (PathUtil.IsReparsePoint(cur))
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                try
                {
                    foreach (string e in Directory.EnumerateFileSystemEntries(cur))
                    {
                        try
                        {
                            FileAttributes attr = File.GetAttributes(e);
                            if ((attr & FileAttributes.ReparsePoint) != 0)
                            {
                                continue;
                            }

                            if ((attr & FileAttributes.Directory) != 0)
                            {
                                // Only subfolders are counted, not the root: a root holding one
                                // folder with two files gives dirs 1 and files 2.
                                dirs++;
                                stack.Push(e);
                            }
                            else
                            {
                                files++;
                                // The sum is a long, so trees over 2 GB total correctly, while the
                                // file count is an int.
                                bytes += new FileInfo(e).Length;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }

        // busyName: newest file modified within quietSeconds (likely still being written),
        // with its size; bytes/files exclude those busy files
        public static void ScanSettled(string path, int quietSeconds, out long bytes, out int files, out string busyName, out long busySize)
        {
            bytes = 0;
            files = 0;
            busyName = "";
            busySize = 0;
            // The cutoff is in local time to match FileInfo.LastWriteTime. The deadline uses UTC
            // and is fixed at 30 seconds.
            DateTime cutoff = DateTime.Now.AddSeconds(-quietSeconds);
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            DateTime newest = DateTime.MinValue;
            Stack<string> stack = new Stack<string>();
            stack.Push(path);
            int seen = 0;
            while (stack.Count > 0)
            {
                if ((++seen & 255) == 0 && DateTime.UtcNow > deadline)
                {
                    return;
                }

                string cur = stack.Pop();
                try
                {
                    if (PathUtil.IsReparsePoint(cur))
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                try
                {
                    foreach (string e in Directory.EnumerateFileSystemEntries(cur))
                    {
                        try
                        {
                            FileAttributes attr = File.GetAttributes(e);
                            if ((attr & FileAttributes.ReparsePoint) != 0)
                            {
                                continue;
                            }

                            if ((attr & FileAttributes.Directory) != 0)
                            {
                                // Folders are only pushed, not counted, because this walk reports
                                // no folder total.
                                stack.Push(e);
                                continue;
                            }

                            FileInfo fi = new FileInfo(e);
                            // With quietSeconds 5, a file last written 2 s ago counts as busy and
                            // is left out of bytes and files. Only the newest busy file is named,
                            // but every busy file is left out.
                            if (fi.LastWriteTime > cutoff)
                            {
                                if (fi.LastWriteTime > newest)
                                {
                                    newest = fi.LastWriteTime;
                                    busyName = fi.Name;
                                    busySize = fi.Length;
                                }
                            }
                            else
                            {
                                files++;
                                bytes += fi.Length;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}
