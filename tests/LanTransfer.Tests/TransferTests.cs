using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanTransfer.Tests
{
    /// <summary>Transfers through the window to the loopback servers that tests/servers.sh starts.</summary>
    public class TransferTests
    {
        /// <summary>Opens the window with the device 127.0.0.1 (user lt) selected.</summary>
        internal static MainForm OpenWith(Action<Device> protocols)
        {
            MainForm f = Ux.Open();
            Device d = new Device { Ip = "127.0.0.1", Name = "lo", User = "lt", Pwd = "ltpass" };
            protocols(d);
            Ux.Get<Cfg>(f, "cfg").Upsert(d);
            Ux.Call(f, "LoadDeviceRows");
            Ux.Get<ListView>(f, "lvDev").Items[0].Selected = true;
            return f;
        }

        /// <summary>Two files and a folder tree, selected in the local pane.</summary>
        internal static string Source()
        {
            string src = Ux.NewDir("src");
            File.WriteAllText(Path.Combine(src, "a.txt"), "alpha");
            File.WriteAllBytes(Path.Combine(src, "b.bin"), Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
            Directory.CreateDirectory(Path.Combine(src, "tree", "sub"));
            File.WriteAllText(Path.Combine(src, "tree", "sub", "c.txt"), "gamma");
            return src;
        }

        /// <summary>
        /// Selects everything in src and runs StartTransfer into sub until it ends well; the steps
        /// answer the dialogs on the way, by default only the result box. Returns what they saw.
        /// </summary>
        internal static List<string> Run(MainForm f, string src, string sub, params Action<Form>[] steps)
        {
            if (steps.Length == 0) steps = new Action<Form>[] { Ux.Dismiss };
            Ux.Call(f, "LoadLocal", src);
            Ux.Call(f, "SelectAll");
            Ux.Get<TextBox>(f, "txtSubdir").Text = sub;
            var seen = Ux.Answer(steps);
            Ux.Call(f, "StartTransfer");
            Assert.True(Ux.Pump(60000, () => !Ux.Get<bool>(f, "transferring") && seen.Count == steps.Length), "transfer did not end");
            Ux.Pump(300);
            Assert.StartsWith("完成|", seen.Last());
            return seen;
        }

        [Theory]
        [InlineData("FTP", "/home/lt")]
        [InlineData("FTPS", "/home/lt")]
        [InlineData("SFTP", "/home/lt")]
        [InlineData("WebDAV", "/srv/ltdav/dav")]
        public void FilesAndFolderTreeReachTheServer(string proto, string root)
        {
            MainForm f = OpenWith(d =>
            {
                if (proto.StartsWith("FTP")) { d.UseFtp = true; d.FtpPort = 2121; d.FtpTls = proto == "FTPS"; }
                if (proto == "SFTP") { d.UseSftp = true; d.SftpPort = 2222; }
                if (proto == "WebDAV") { d.UseDav = true; d.DavPort = 8080; d.DavRoot = "dav"; }
            });
            Ux.Get<Cfg>(f, "cfg").NativeDir = true;
            string sub = "t_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Run(f, Source(), sub);

            string dst = Path.Combine(root, sub);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dst, "a.txt")));
            Assert.Equal(300000, new FileInfo(Path.Combine(dst, "b.bin")).Length);
            Assert.Equal("gamma", File.ReadAllText(Path.Combine(dst, "tree", "sub", "c.txt")));
            string hist = File.ReadAllLines(Path.Combine(Cfg.Dir, "history.jsonl")).Last();
            Assert.Contains("\"ok\":true", hist);
            Assert.Contains("\"files\":3", hist);
            Assert.Contains("[协议] 本次使用 " + proto, Ux.Get<TextBox>(f, "txtLog").Text);
            f.Close();
        }

        [Fact]
        public void ConflictChoicesAndResume()
        {
            MainForm f = OpenWith(d => { d.UseSftp = true; d.SftpPort = 2222; });
            Cfg cfg = Ux.Get<Cfg>(f, "cfg");
            string src = Ux.NewDir("src"), sub = "c_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string dst = Path.Combine("/home/lt", sub), a = Path.Combine(src, "a.txt"), b = Path.Combine(src, "b.bin");
            File.WriteAllText(a, "v4444");
            File.WriteAllBytes(b, Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray());
            Run(f, src, sub);

            // Skip keeps the changed remote file, and also a shorter one.
            File.WriteAllText(a, "v333");
            using (var s = File.OpenWrite(Path.Combine(dst, "b.bin"))) s.SetLength(100000);
            cfg.Conflict = 1;
            Run(f, src, sub);
            Assert.Equal("v4444", File.ReadAllText(Path.Combine(dst, "a.txt")));
            Assert.Equal(100000, new FileInfo(Path.Combine(dst, "b.bin")).Length);

            // Rename writes "a (1).txt" beside it.
            cfg.Conflict = 2;
            File.WriteAllText(a, "v22");
            File.Delete(Path.Combine(dst, "b.bin"));
            Run(f, src, sub);
            Assert.Equal("v4444", File.ReadAllText(Path.Combine(dst, "a.txt")));
            Assert.Equal("v22", File.ReadAllText(Path.Combine(dst, "a (1).txt")));

            // Overwrite replaces the longer a.txt and resumes the shorter b.bin from where it stops.
            cfg.Conflict = 0;
            using (var s = File.OpenWrite(Path.Combine(dst, "b.bin"))) s.SetLength(100000);
            File.WriteAllText(a, "v1");
            Run(f, src, sub);
            Assert.Equal("v1", File.ReadAllText(Path.Combine(dst, "a.txt")));
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(dst, "b.bin")));
            Assert.Contains("断点续传", Ux.Get<TextBox>(f, "txtLog").Text);

            // Ask: the dialog's 跳过 keeps the remote file; the identical b.bin is not asked about.
            cfg.Conflict = 3;
            File.WriteAllText(a, "v00");
            var seen = Run(f, src, sub, d => { Ux.All<CheckBox>(d).First().Checked = true; Ux.Click(d, "跳过"); }, Ux.Dismiss);
            Assert.StartsWith("目标已有同名文件|", seen[0]);
            Assert.Equal("v1", File.ReadAllText(Path.Combine(dst, "a.txt")));
            f.Close();
        }

        [Fact]
        public void SpeedLimitHoldsTheRate()
        {
            MainForm f = OpenWith(d => { d.UseFtp = true; d.FtpPort = 2121; });
            Ux.Get<Cfg>(f, "cfg").SpeedKBps = 512;
            string src = Ux.NewDir("src");
            File.WriteAllBytes(Path.Combine(src, "m.bin"), new byte[1536 * 1024]);
            var t0 = DateTime.UtcNow;
            Run(f, src, "s_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // 1.5 MB at 512 KB/s takes three seconds; loopback without a limit takes well under one.
            Assert.True((DateTime.UtcNow - t0).TotalSeconds >= 2.5);
            f.Close();
        }

        [Fact]
        public void BenchmarkStoresAndRecommends()
        {
            MainForm f = OpenWith(d => { d.UseFtp = true; d.FtpPort = 2121; d.UseSftp = true; d.SftpPort = 2222; });
            var seen = Ux.Answer(box => Ux.Click(box, "OK"), Ux.Dismiss);
            Ux.Call(f, "RunBench");
            Assert.True(Ux.Pump(120000, () => seen.Count == 2), "benchmark did not end");
            Assert.StartsWith("链路体检|", seen[1]);
            Assert.True(BenchStore.IsCurrent("127.0.0.1"));
            Assert.Matches("^S?FTP · ", BenchStore.RecommendText(Ux.Get<Cfg>(f, "cfg").Find("127.0.0.1")));
            f.Close();
        }
    }
}
