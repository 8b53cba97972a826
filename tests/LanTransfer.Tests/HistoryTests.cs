using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanTransfer.Tests
{
    /// <summary>What the program writes about its runs: the recent list and the diagnostics zip.</summary>
    public class HistoryTests
    {
        [Fact]
        public void RecentListsNewestFirstAndLoadsBack()
        {
            MainForm f = TransferTests.OpenWith(d => { d.UseFtp = true; d.FtpPort = 2121; });
            Ux.Get<Cfg>(f, "cfg").NativeDir = true;
            string first = TransferTests.Source(), second = Ux.NewDir("src");
            File.WriteAllText(Path.Combine(second, "only.txt"), "x");
            TransferTests.Run(f, first, "h1");
            TransferTests.Run(f, second, "h2");
            Ux.Get<ListView>(f, "lvDev").SelectedItems.Clear();

            // The older run, second in the list, is loaded back with its three items and device.
            var seen = Ux.Answer(d =>
            {
                ListView lv = Ux.All<ListView>(d).First();
                Assert.Equal(new[] { "1", "3" }, lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
                lv.Items[1].Selected = true;
                Ux.Click(d, "载入这次选择");
            });
            Ux.Call(f, "ShowRecentDialog");
            Assert.Single(seen);
            Assert.Equal(Directory.GetFileSystemEntries(first).OrderBy(p => p), Ux.Get<System.Collections.Generic.List<string>>(f, "selectedItems").OrderBy(p => p));
            Assert.Equal("127.0.0.1", ((Device)Ux.Get<ListView>(f, "lvDev").SelectedItems[0].Tag).Ip);
            f.Close();
        }

        [Fact]
        public void DiagnosticsZipHoldsTheLogsThatExist()
        {
            MainForm f = TransferTests.OpenWith(d => { });
            File.WriteAllText(Path.Combine(Cfg.Dir, "history.jsonl"), "{}\r\n");
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Directory.CreateDirectory(desk);
            var before = Directory.GetFiles(desk, "局域网快传诊断_*.zip");
            var seen = Ux.Answer(Ux.Dismiss);
            Ux.Call(f, "ExportDiagnostics");
            Assert.StartsWith("诊断导出|", seen.Single());

            string zip = Directory.GetFiles(desk, "局域网快传诊断_*.zip").Except(before).Single();
            using (ZipArchive ar = new ZipArchive(File.OpenRead(zip)))
            {
                Assert.Equal(new[] { "config_redacted.json", "history.jsonl", "trace.log", "环境.txt" }, ar.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                string cfg = new StreamReader(ar.GetEntry("config_redacted.json").Open()).ReadToEnd();
                Assert.Contains("\"Pwd\":\"***\"", cfg);
            }
            File.Delete(zip);
            f.Close();
        }
    }
}
