/*
 * Plain data holders for a copy job, a progress snapshot and the outcome of one run, with no
 * behavior of their own.
 */
using System.Collections.Generic;

namespace LanTransfer
{
    // one copy job entry
    public class CopyTask
    {
        public string Src; // local source path
        public string Dst; // target directory
        public string DstFile; // exact target file path
        public bool IsDir;
        public long Size;
        public int Files;
        public long DoneBytes;
        public int DoneFiles;
        public ITransport T;
        public string Rel; // relative path
        /// <summary>
        /// A job starts with one stream unless it is set otherwise.
        /// </summary>
        public int Streams = 1;
    }

    // percent/speed/eta
    public class ProgressInfo
    {
        public double Percent;
        public long DoneBytes;
        public long TotalBytes;
        public int DoneFiles;
        public int TotalFiles;
        public double Speed;
        public double Eta;
        public bool Approx;
        public string CurrentName;
        public bool Writing;
    }

    // result of one run
    public class TransferResult
    {
        /// <summary>
        /// Starts empty and Ok starts true, so a run with nothing recorded reads as successful.
        /// </summary>
        public List<string> Failed = new List<string>();
        public bool Ok = true;
        public bool Stopped;
        public double Elapsed;
        public long Bytes;
        public int Files;
        public string Error;
    }
}
