/*
 * The settings: one JSON file (config.json) in the settings folder Cfg.Dir, which also holds the
 * history, benchmark and trace logs. Load reads it back, or starts empty when it is missing or
 * unreadable; Save writes it whole and reports a failure through SaveFailed instead of throwing.
 * Devices are keyed by IP; Upsert stores the password encrypted through Crypto before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace LanTransfer
{
    public class Device
    {
        public string Name = "";
        public string Ip = "";
        public string User = "";
        /// <summary>Encrypted by Crypto once the device has gone through Cfg.Upsert.</summary>
        public string Pwd = "";
        public string LastShare = "";
        /// <summary>"yyyy-MM-dd HH:mm:ss", so sorting the text sorts by time.</summary>
        public string LastUsed = "";
        // what the last LAN scan saw
        public string Kind = "";
        public string OpenPorts = "";

        public bool UseFtp, FtpTls;
        public int FtpPort = 21;
        public string FtpRoot = "";
        public bool UseSftp;
        public int SftpPort = 22;
        public string SftpRoot = "";
        /// <summary>SHA-256 of the host key, trusted on first use.</summary>
        public string SftpHostKey = "";
        public bool UseDav;
        public int DavPort = 80;
        public string DavRoot = "";

        /// <summary>SMB, which is always on, then the protocols ticked in 协议设置.</summary>
        public string ProtocolText()
        {
            string s = "SMB";
            if (UseFtp) s += FtpTls ? "/FTPS" : "/FTP";
            if (UseSftp) s += "/SFTP";
            if (UseDav) s += DavPort == 443 ? "/WebDAV(S)" : "/WebDAV";
            return s;
        }
    }

    public class Cfg
    {
        public static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanExpress");
        public static string PathFile { get { return Path.Combine(Dir, "config.json"); } }
        /// <summary>Raised with the error text when Save cannot write the file.</summary>
        public static event Action<string> SaveFailed;
        static readonly object saveLock = new object();

        public List<Device> Devices = new List<Device>();
        public string ReceiveDir = "";
        /// <summary>host:port of the last receiver sent to.</summary>
        public string LastReceiver = "";
        /// <summary>Expand folders into single-file tasks on any protocol instead of robocopy over SMB.</summary>
        public bool NativeDir;
        public int Threads = 8;
        public int Retry = 1;
        public int WaitSec = 1;
        /// <summary>0 overwrite, 1 skip, 2 rename, 3 ask, as FileCopier reads it.</summary>
        public int Conflict;
        /// <summary>Transfer speed limit in KB/s, 0 = none.</summary>
        public int SpeedKBps;
        // speed limit of the send-to-receiver dialog
        public bool LimitEnabled;
        public int LimitMBps = 10;
        public int FloorKBps = 256;
        public bool TrayTipShown;

        public static Cfg Load()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                if (File.Exists(PathFile))
                {
                    Cfg c = new JavaScriptSerializer().Deserialize<Cfg>(File.ReadAllText(PathFile, Encoding.UTF8));
                    if (c != null)
                    {
                        if (c.Devices == null) c.Devices = new List<Device>();
                        return c;
                    }
                }
            }
            catch (Exception ex) { MainForm.Trace("cfg:load-error " + ex.Message); }
            return new Cfg();
        }

        /// <summary>
        /// Writes a temporary file first and then replaces the old one, so a failed write never
        /// leaves a half-written config behind.
        /// </summary>
        public void Save()
        {
            lock (saveLock)
            {
                try
                {
                    Directory.CreateDirectory(Dir);
                    string tmp = PathFile + ".tmp";
                    File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
                    if (File.Exists(PathFile)) File.Delete(PathFile);
                    File.Move(tmp, PathFile);
                }
                catch (Exception ex)
                {
                    Action<string> h = SaveFailed;
                    if (h != null) h(ex.Message);
                }
            }
        }

        public Device Find(string ip)
        {
            foreach (Device d in Devices)
                if (string.Equals(d.Ip, ip, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }

        /// <summary>
        /// Replaces the device with the same IP, or adds it, and saves; a password typed in plain
        /// text is encrypted on the way in.
        /// </summary>
        public void Upsert(Device d)
        {
            if (!string.IsNullOrEmpty(d.Pwd) && !Crypto.IsEnc(d.Pwd)) d.Pwd = Crypto.Enc(d.Pwd);
            lock (saveLock)
            {
                int i = Devices.FindIndex(x => string.Equals(x.Ip, d.Ip, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) Devices[i] = d; else Devices.Add(d);
            }
            Save();
        }
    }

    /// <summary>Stored passwords, encrypted for the current user with DPAPI.</summary>
    public static class Crypto
    {
        const string Mark = "dpapi:";

        public static bool IsEnc(string s) { return s != null && s.StartsWith(Mark, StringComparison.Ordinal); }

        public static string Enc(string plain)
        {
            byte[] b = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain ?? ""), null, DataProtectionScope.CurrentUser);
            return Mark + Convert.ToBase64String(b);
        }

        /// <summary>
        /// Text without the mark is returned as it is; a password that can no longer be decrypted
        /// (another user or machine) reads as empty.
        /// </summary>
        public static string Dec(string s)
        {
            if (!IsEnc(s)) return s ?? "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s.Substring(Mark.Length)), null, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }

        public static string Plain(Device d) { return d == null ? "" : Dec(d.Pwd); }
    }
}
