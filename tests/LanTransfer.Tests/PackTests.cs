using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanTransfer.Tests
{
    public class PackTests
    {
        static string[] Pack(MainForm f, string radio)
        {
            Ux.Get<RadioButton>(f, radio).Checked = true;
            var seen = Ux.Answer(Ux.Dismiss);
            Ux.Call(f, "DoPack", false);
            Assert.True(Ux.Pump(30000, () => seen.Count == 1 && !Ux.Get<bool>(f, "transferring")), "pack did not end");
            string archive = Ux.Get<string>(f, "lastArchive");
            if (radio == "rbTar")
            {
                var p = Process.Start(new ProcessStartInfo("tar", "-tf \"" + archive + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                string list = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return list.Split('\n');
            }
            using (ZipArchive ar = new ZipArchive(File.OpenRead(archive)))
                return ar.Entries.Select(e => e.FullName).ToArray();
        }

        /// <summary>
        /// 打包为 zip / tar packs the selection with its folder tree into the pack cache, which
        /// 打包缓存… lists and empties.
        /// </summary>
        [Fact]
        public void PackZipAndTarThenEmptyTheCache()
        {
            MainForm f = Ux.Open();
            Ux.Call(f, "LoadLocal", TransferTests.Source());
            Ux.Call(f, "SelectAll");
            foreach (string radio in new[] { "rbZip", "rbTar" })
            {
                string[] names = Pack(f, radio);
                Assert.Contains("a.txt", names);
                Assert.Contains("b.bin", names);
                Assert.Contains("tree/sub/c.txt", names);
            }

            string tmp = Path.Combine(Cfg.Dir, "tmp");
            Assert.Equal(2, Directory.GetFiles(tmp).Length);
            int rows = 0;
            Ux.Answer(d => { rows = Ux.All<ListView>(d).First().Items.Count; Ux.Click(d, "全部删除"); },
                ask => Ux.Click(ask, "Yes"), Ux.Dismiss, Ux.Dismiss);
            Ux.Call(f, "ShowTmpDialog");
            Assert.Equal(2, rows);
            Assert.Empty(Directory.GetFiles(tmp));
            f.Close();
        }
    }
}
