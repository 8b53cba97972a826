/*
 * Drives the main window the way a user would, but through the Ux helpers: each test opens a
 * MainForm over a fresh settings folder, calls its private members by reflection, and checks
 * controls or the saved settings. A call that opens a modal box blocks until that box closes, so
 * Ux.Answer is always armed before such a call.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanTransfer.Tests
{
    /// <summary>The local pane, the advanced settings and the tray of the main window.</summary>
    public class WindowTests
    {
        [Fact]
        public void BrowseSelectAndDrop()
        {
            MainForm f = Ux.Open();
            string src = TransferTests.Source();
            ListView lv = Ux.Get<ListView>(f, "lvLocal");
            Ux.Call(f, "LoadLocal", src);
            // Folders first, then files by name.
            Assert.Equal(new[] { "tree", "a.txt", "b.bin" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));
            lv.Items[0].Selected = true;
            Ux.Call(f, "OpenSelectedLocal");
            Assert.Equal(Path.Combine(src, "tree"), Ux.Get<TextBox>(f, "txtLocalPath").Text);
            Ux.Call(f, "GoUpLocal");
            Assert.Equal(src, Ux.Get<TextBox>(f, "txtLocalPath").Text);

            // 全选 counts the folder's contents in the size summary.
            Ux.Call(f, "SelectAll");
            Label sel = Ux.Get<Label>(f, "lblSel");
            // Pump keeps the message loop running until the label matches, so a summary filled in
            // after SelectAll returns is still caught.
            Assert.True(Ux.Pump(5000, () => sel.Text == "已选 3 项，约 " + MainForm.Human(300010)), sel.Text);

            // The path array is wrapped in an object array so params passes it as one argument;
            // the trailing slash on the folder must not show up in the stored path.
            Ux.Call(f, "HandleDroppedPaths", new object[] { new[] { Path.Combine(src, "b.bin"), Path.Combine(src, "tree") + "/" } });
            // Sorted first, so the order in which paths were added does not matter.
            Assert.Equal(new[] { Path.Combine(src, "b.bin"), Path.Combine(src, "tree") }, Ux.Get<System.Collections.Generic.List<string>>(f, "selectedItems").OrderBy(p => p));

            // A folder that is not there keeps the listing and says so.
            var seen = Ux.Answer(Ux.Dismiss);
            // LoadLocal stays inside the message box until the armed step dismisses it, and seen
            // holds that box's title.
            Ux.Call(f, "LoadLocal", Path.Combine(src, "gone"));
            Assert.StartsWith("本地文件|", seen.Single());
            Assert.Equal(src, Ux.Get<TextBox>(f, "txtLocalPath").Text);
            f.Close();
        }

        [Fact]
        public void AdvancedSettingsAreSaved()
        {
            MainForm f = Ux.Open();
            Ux.Answer(d =>
            {
                var boxes = Ux.All<TextBox>(d).ToList();
                // The box order must match the assert below: Retry, WaitSec, SpeedKBps, LimitMBps,
                // FloorKBps; the combo sets Conflict.
                boxes[0].Text = "3"; boxes[1].Text = "5"; boxes[2].Text = "700"; boxes[3].Text = "20"; boxes[4].Text = "64";
                Ux.All<ComboBox>(d).First().SelectedIndex = 2;
                Ux.All<CheckBox>(d).ToList().ForEach(x => x.Checked = true);
                Ux.Click(d, "保存");
            });
            Ux.Call(f, "ShowAdvancedDialog");
            f.Close();

            // Cfg.Dir still points at the folder Open created, so this reads what the dialog
            // saved.
            Cfg c = Cfg.Load();
            Assert.Equal(new[] { 3, 5, 700, 20, 64, 2 }, new[] { c.Retry, c.WaitSec, c.SpeedKBps, c.LimitMBps, c.FloorKBps, c.Conflict });
            Assert.True(c.NativeDir && c.LimitEnabled);
        }

        [Fact]
        public void TrayMenuOpensDialogs()
        {
            // Minimising into the tray needs a window manager, which Xvfb alone does not have.
            MainForm f = Ux.Open();
            f.Hide();
            NotifyIcon tray = Ux.Get<NotifyIcon>(f, "tray");
            var seen = Ux.Answer(d => Ux.Click(d, "关闭"));
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "最近传输…").PerformClick();
            Assert.StartsWith("最近传输|", seen.Single());
            Assert.True(f.Visible);
            f.Close();
        }
    }
}
