/*
 * The local side of the main window and its bottom panel: the drive list, listing a local folder,
 * going up or into a folder, the selection (select all, the summary with sizes counted in the
 * background, files dropped on the window), the bottom card with the run options, buttons,
 * progress and log, and the advanced settings dialog that writes to cfg.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LanTransfer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds a details-view list for the caller. HideSelection is off so the highlighted rows
        /// stay visible after focus moves to another control. multiSelect decides whether more than
        /// one row can be picked.
        /// </summary>
        ListView MakeListView(bool multiSelect)
        {
            ListView lv = new ListView();
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.HideSelection = false;
            lv.MultiSelect = multiSelect;
            // Stretches with its table cell or dialog.
            lv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            return lv;
        }

        /// <summary>
        /// Rebuilds the drive box, listing only drives that are ready and are fixed, removable or
        /// network drives. suppressDriveEvent stays raised for the whole rebuild and is cleared in
        /// finally, so even a failure in GetDrives leaves it off.
        /// </summary>
        void FillDrives()
        {
            suppressDriveEvent = true;
            try
            {
                cbDrives.Items.Clear();
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    // Reading IsReady or DriveType of a drive that is gone or not accessible can
                    // throw; this try skips just that drive and keeps listing the rest.
                    try
                    {
                        if (d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable || d.DriveType == DriveType.Network))
                            cbDrives.Items.Add(d.Name);
                    }
                    catch { }
                }
            }
            finally { suppressDriveEvent = false; }
        }

        /// <summary>
        /// Lists a folder, folders first, each sorted by name. A folder that can't be opened leaves
        /// the current listing as it was. The selection starts empty.
        /// </summary>
        void LoadLocal(string path)
        {
            // Null becomes empty and spaces are trimmed, so a blank path box gets the "folder
            // doesn't exist" warning instead of reaching Directory.Exists.
            path = (path ?? "").Trim();
            if (path.Length == 0 || !Directory.Exists(path))
            {
                MessageBox.Show("文件夹不存在：\n" + path, "本地文件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Both lists are filled before anything on screen changes. A failing GetDirectories or
            // GetFiles therefore returns before localPath, the path box or the list are touched.
            List<DirectoryInfo> dirs = new List<DirectoryInfo>();
            List<FileInfo> files = new List<FileInfo>();
            try
            {
                DirectoryInfo di = new DirectoryInfo(path);
                dirs.AddRange(di.GetDirectories());
                files.AddRange(di.GetFiles());
                // FullName turns the entered text into its full form, so localPath, the path box
                // and the drive match below all use the same text.
                path = di.FullName;
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开文件夹：\n" + NetError.Friendly(ex), "本地文件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Ordinal, case-insensitive comparison orders names by character code after case
            // folding, not by the culture's collation.
            dirs.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            files.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            localPath = path;
            txtLocalPath.Text = path;
            // BeginUpdate and EndUpdate hold back repainting while the whole listing is replaced,
            // so a large folder doesn't redraw once per row.
            lvLocal.BeginUpdate();
            lvLocal.Items.Clear();
            // Folder rows leave the size column empty and get the dark primary colour. Their Tag
            // holds the full path, which OpenSelectedLocal, UpdateSel and HandleDroppedPaths all
            // read back.
            foreach (DirectoryInfo d in dirs)
            {
                ListViewItem it = new ListViewItem(d.Name);
                it.SubItems.Add("");
                it.SubItems.Add(d.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                it.ForeColor = Ui.PrimaryDark;
                it.Tag = d.FullName;
                lvLocal.Items.Add(it);
            }
            // File rows carry the size text from Human and the same full-path Tag as folder rows,
            // so a selection can mix files and folders.
            foreach (FileInfo f in files)
            {
                ListViewItem it = new ListViewItem(f.Name);
                it.SubItems.Add(Human(f.Length));
                it.SubItems.Add(f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                it.Tag = f.FullName;
                lvLocal.Items.Add(it);
            }
            lvLocal.EndUpdate();
            lblLocalHint.Text = dirs.Count + " 个文件夹 · " + files.Count + " 个文件";
            // Shows the drive that holds this folder without reloading it.
            suppressDriveEvent = true;
            // For a local path, GetPathRoot gives text such as "C:\", the same form as the
            // DriveInfo names put in the box by FillDrives. A network share path has a root that
            // matches no item, so the box keeps its old choice.
            string root = Path.GetPathRoot(path);
            foreach (object o in cbDrives.Items)
                if (string.Equals(o.ToString(), root, StringComparison.OrdinalIgnoreCase)) { cbDrives.SelectedItem = o; break; }
            suppressDriveEvent = false;
            // Clearing the items also cleared the selection. This call brings selectedItems and
            // the selection label in line with the new, unselected listing.
            UpdateSel();
            Ui.FitLater(lvLocal);
        }

        /// <summary>
        /// At a drive root Parent is null, so nothing happens. Otherwise the parent goes through
        /// LoadLocal, with its warnings if it can't be opened.
        /// </summary>
        void GoUpLocal()
        {
            DirectoryInfo parent = new DirectoryInfo(localPath).Parent;
            if (parent != null) LoadLocal(parent.FullName);
        }

        /// <summary>
        /// Only the first selected row counts. A file row is ignored because Directory.Exists is
        /// false for its path.
        /// </summary>
        void OpenSelectedLocal()
        {
            if (lvLocal.SelectedItems.Count == 0) return;
            string p = (string)lvLocal.SelectedItems[0].Tag;
            if (Directory.Exists(p)) LoadLocal(p);
        }

        /// <summary>
        /// While suppressSelUpdate is set, UpdateSel returns at once, so any call made while rows
        /// are selected one by one does nothing. The single call after the loop then starts one
        /// size count for the whole selection.
        /// </summary>
        void SelectAll()
        {
            suppressSelUpdate = true;
            lvLocal.BeginUpdate();
            foreach (ListViewItem it in lvLocal.Items) it.Selected = true;
            lvLocal.EndUpdate();
            suppressSelUpdate = false;
            UpdateSel();
        }

        /// <summary>
        /// Takes the selection from the local list and shows its count at once; the sizes are
        /// summed on a background thread, and a newer selection makes that result void.
        /// </summary>
        void UpdateSel()
        {
            // Set by SelectAll and HandleDroppedPaths while they select rows in bulk.
            if (suppressSelUpdate) return;
            List<string> sel = new List<string>();
            foreach (ListViewItem it in lvLocal.SelectedItems) sel.Add((string)it.Tag);
            // selectedItems is replaced with a new list on every call rather than changed in
            // place. The background thread is handed this same list.
            selectedItems = sel;
            // The generation number goes up even when nothing is selected. A count still running
            // for an earlier selection is then outdated once the selection is cleared. For
            // example, selecting A gives 5, then selecting B gives 6, and only the count started
            // with 6 matches.
            int gen = ++selGen;
            if (sel.Count == 0) { lblSel.Text = "未选择"; return; }
            lblSel.Text = "已选 " + sel.Count + " 项，统计中…";
            // A background thread doesn't keep the process alive if the window closes while sizes
            // are still being summed.
            new Thread(() => ScanSelectionSize(gen, sel)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Opens the folder that holds the dropped items and selects them there, so they are what
        /// the next transfer sends.
        /// </summary>
        void HandleDroppedPaths(string[] paths)
        {
            if (paths == null || paths.Length == 0) return;
            // The trailing slash is trimmed first. A folder dropped as "D:\a\b\" then opens "D:\a"
            // with b selected, instead of opening b itself. A path with no containing folder gives
            // an empty result and ends here.
            string dir = Path.GetDirectoryName(paths[0].TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(dir)) return;
            LoadLocal(dir);
            // Dropped items that lie in a different folder from the first one find no matching row
            // and stay unselected.
            suppressSelUpdate = true;
            foreach (ListViewItem it in lvLocal.Items)
                if (Array.Exists(paths, p => string.Equals(p.TrimEnd('\\', '/'), (string)it.Tag, StringComparison.OrdinalIgnoreCase)))
                { it.Selected = true; it.EnsureVisible(); }
            suppressSelUpdate = false;
            UpdateSel();
        }

        /// <summary>
        /// The bottom card: buttons and run options on top, then progress and figures, then the
        /// log filling the rest.
        /// </summary>
        void BuildBottom(Panel host)
        {
            host.Padding = new Padding(14, 0, 14, 12);
            // The card is also kept in gbLog. Bare and its padding shape the card that holds the
            // whole bottom layout.
            CardBox card = gbLog = new CardBox();
            card.Bare = true;
            card.Padding = new Padding(16, 10, 16, 12);
            card.Dock = DockStyle.Fill;
            host.Controls.Add(card);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 4;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The first three rows size to their content and the last takes 100 percent, so the
            // log gets whatever height is left.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            card.Controls.Add(layout);

            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.AutoSize = true;
            // Without wrapping, the buttons stay on one row.
            bar.WrapContents = false;
            bar.Dock = DockStyle.Fill;
            bar.Margin = new Padding(0, 0, 0, 6);
            btnStart = BarButton("开始传输", "把左侧选中的文件传到右侧目标目录", (s, e) => StartTransfer());
            btnStart.Kind = BtnKind.Primary;
            btnPause = BarButton("暂停", "逐文件传输可暂停 / 继续", (s, e) => TogglePause());
            // Pause and stop start disabled; only start, pack-only, open-target, cache and
            // advanced can be used at first.
            btnPause.Enabled = false;
            btnStop = BarButton("停止", "停止传输或打包；已完成的文件保留，可续传", (s, e) => StopTransfer());
            btnStop.Enabled = false;
            btnPackOnly = BarButton("仅打包", "按所选格式打包到打包缓存，不传输", (s, e) => DoPack(false));
            btnOpenTarget = BarButton("打开目标", "在资源管理器里打开目标目录", (s, e) => OpenTarget());
            btnTmp = BarButton("打包缓存：空", "查看 / 清理打包产生的临时文件", (s, e) => ShowTmpDialog());
            FlatButton adv = BarButton("高级…", "重试、同名策略、限速、目录传输方式", (s, e) => ShowAdvancedDialog());
            bar.Controls.AddRange(new Control[] { btnStart, btnPause, btnStop, btnPackOnly, btnOpenTarget, btnTmp, adv });
            layout.Controls.Add(bar, 0, 0);

            FlowLayoutPanel opts = new FlowLayoutPanel();
            opts.AutoSize = true;
            opts.WrapContents = false;
            opts.Dock = DockStyle.Fill;
            opts.Margin = new Padding(0, 0, 0, 4);
            cbThreads = new ComboBox();
            cbThreads.DropDownStyle = ComboBoxStyle.DropDownList;
            cbThreads.Width = 56;
            foreach (int n in new[] { 1, 2, 4, 8, 16, 32 }) cbThreads.Items.Add(n.ToString());
            // The box is preset to the saved thread count. A saved value missing from the list,
            // such as 6, leaves SelectedIndex at -1, and the box falls back to 8.
            cbThreads.SelectedItem = cfg.Threads.ToString();
            if (cbThreads.SelectedIndex < 0) cbThreads.SelectedItem = "8";
            cbStreams = new ComboBox();
            cbStreams.DropDownStyle = ComboBoxStyle.DropDownList;
            cbStreams.Width = 56;
            foreach (int n in new[] { 1, 2, 4, 8 }) cbStreams.Items.Add(n.ToString());
            // Parallel streams always start at 1 and aren't restored from cfg.
            cbStreams.SelectedIndex = 0;
            txtSubdir = new TextBox();
            txtSubdir.Width = 160;
            if (tips != null) tips.SetToolTip(txtSubdir, "留空＝直接放进目标目录；只能填相对名称");
            // Neither radio button is checked at first. Because both sit in the same panel,
            // checking one clears the other.
            rbZip = new RadioButton();
            rbZip.Text = "打包为 zip";
            rbZip.AutoSize = true;
            rbTar = new RadioButton();
            rbTar.Text = "打包为 tar";
            rbTar.AutoSize = true;
            opts.Controls.AddRange(new Control[] { OptLabel("线程"), cbThreads, OptLabel("并行流"), cbStreams, OptLabel("目标子目录"), txtSubdir, rbZip, rbTar });
            layout.Controls.Add(opts, 0, 1);

            TableLayoutPanel prog = new TableLayoutPanel();
            prog.AutoSize = true;
            prog.Dock = DockStyle.Fill;
            prog.ColumnCount = 6;
            // The progress bar's column takes all the spare width; the five figure labels after it
            // size to their text.
            prog.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 5; i++) prog.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            prog.Margin = new Padding(0, 0, 0, 6);
            pb = new SlimBar();
            pb.Dock = DockStyle.Fill;
            pb.BackColor = Ui.Card;
            pb.Margin = new Padding(0, 6, 10, 6);
            lblPct = OptLabel("0.0%");
            lblSpeed = OptLabel("速度：--");
            lblEta = OptLabel("剩余：--:--");
            lblFiles = OptLabel("文件：0 / 0");
            lblStatus = OptLabel("就绪");
            lblStatus.ForeColor = Ui.Ink2;
            prog.Controls.Add(pb, 0, 0);
            prog.Controls.Add(lblPct, 1, 0);
            prog.Controls.Add(lblSpeed, 2, 0);
            prog.Controls.Add(lblEta, 3, 0);
            prog.Controls.Add(lblFiles, 4, 0);
            prog.Controls.Add(lblStatus, 5, 0);
            layout.Controls.Add(prog, 0, 2);

            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BorderStyle = BorderStyle.None;
            txtLog.BackColor = Ui.CardSoft;
            txtLog.Dock = DockStyle.Fill;
            layout.Controls.Add(txtLog, 0, 3);
            UpdateTmpButton();
        }

        static Label OptLabel(string text)
        {
            Label l = new Label();
            l.Text = text;
            l.AutoSize = true;
            l.ForeColor = Ui.Muted;
            l.Anchor = AnchorStyles.Left;
            // The top margin of 6 and the left anchor line the label text up with the combo boxes
            // and text boxes beside it in a flow row.
            l.Margin = new Padding(0, 6, 8, 0);
            return l;
        }

        /// <summary>
        /// Retry, wait, name-clash policy, speed limit, how folders are sent, and the limit of
        /// sends to a receiver. Fields that don't parse keep their old value.
        /// </summary>
        void ShowAdvancedDialog()
        {
            Form f = new Form();
            f.BackColor = Ui.Card;
            f.Text = "高级设置";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterParent;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.ClientSize = new Size(460, 330);
            f.Font = Font;

            Label l1 = new Label(); l1.Text = "失败重试次数"; l1.SetBounds(18, 22, 130, 20); f.Controls.Add(l1);
            TextBox tRetry = new TextBox(); tRetry.SetBounds(160, 18, 60, 24); tRetry.Text = cfg.Retry.ToString(); f.Controls.Add(tRetry);
            Label l2 = new Label(); l2.Text = "间隔（秒）"; l2.SetBounds(240, 22, 90, 20); f.Controls.Add(l2);
            TextBox tWait = new TextBox(); tWait.SetBounds(340, 18, 60, 24); tWait.Text = cfg.WaitSec.ToString(); f.Controls.Add(tWait);

            Label l3 = new Label(); l3.Text = "同名文件"; l3.SetBounds(18, 62, 130, 20); f.Controls.Add(l3);
            // cbConflict, txtSpeed and chkNativeDir are stored in form fields, while the other
            // inputs here are locals of this dialog.
            cbConflict = new ComboBox();
            cbConflict.DropDownStyle = ComboBoxStyle.DropDownList;
            cbConflict.Items.AddRange(new object[] { "覆盖", "跳过", "自动重命名", "每次询问" });
            // Clamps the saved value into the four choices. A hand-edited 7 shows as 每次询问 and -1
            // shows as 覆盖.
            cbConflict.SelectedIndex = Math.Max(0, Math.Min(3, cfg.Conflict));
            cbConflict.SetBounds(160, 58, 140, 24);
            f.Controls.Add(cbConflict);

            Label l4 = new Label(); l4.Text = "限速 KB/s（0＝不限）"; l4.SetBounds(18, 102, 140, 20); f.Controls.Add(l4);
            txtSpeed = new TextBox(); txtSpeed.SetBounds(160, 98, 80, 24); txtSpeed.Text = cfg.SpeedKBps.ToString(); f.Controls.Add(txtSpeed);

            chkNativeDir = new CheckBox();
            chkNativeDir.Text = "文件夹也逐文件传输（可用 FTP/SFTP/WebDAV，支持暂停、续传）";
            chkNativeDir.Checked = cfg.NativeDir;
            chkNativeDir.SetBounds(18, 138, 420, 24);
            f.Controls.Add(chkNativeDir);

            CheckBox chkLimit = new CheckBox();
            chkLimit.Text = "发送到接收端时限速";
            chkLimit.Checked = cfg.LimitEnabled;
            chkLimit.SetBounds(18, 178, 200, 24);
            f.Controls.Add(chkLimit);
            Label l5 = new Label(); l5.Text = "总速度 MB/s"; l5.SetBounds(38, 214, 110, 20); f.Controls.Add(l5);
            TextBox tLimit = new TextBox(); tLimit.SetBounds(160, 210, 60, 24); tLimit.Text = cfg.LimitMBps.ToString(); f.Controls.Add(tLimit);
            Label l6 = new Label(); l6.Text = "单流不低于 KB/s"; l6.SetBounds(240, 214, 110, 20); f.Controls.Add(l6);
            TextBox tFloor = new TextBox(); tFloor.SetBounds(360, 210, 60, 24); tFloor.Text = cfg.FloorKBps.ToString(); f.Controls.Add(tFloor);

            FlatButton ok = new FlatButton(); ok.Text = "保存"; ok.Kind = BtnKind.Primary; ok.SetBounds(250, 276, 90, 34);
            FlatButton cancel = new FlatButton(); cancel.Text = "取消"; cancel.SetBounds(350, 276, 90, 34);
            f.Controls.Add(ok); f.Controls.Add(cancel);
            cancel.Click += delegate { f.Close(); };
            ok.Click += delegate
            {
                int v;
                // Retry, wait, speed limit and floor accept 0. The total limit must be above 0, so
                // entering 0 there keeps the old value. Text that is negative or not a number,
                // such as "abc", leaves the setting as it was.
                if (int.TryParse(tRetry.Text.Trim(), out v) && v >= 0) cfg.Retry = v;
                if (int.TryParse(tWait.Text.Trim(), out v) && v >= 0) cfg.WaitSec = v;
                // The index is always 0 to 3, since the drop-down list only holds four choices and
                // starts on one of them.
                cfg.Conflict = cbConflict.SelectedIndex;
                if (int.TryParse(txtSpeed.Text.Trim(), out v) && v >= 0) cfg.SpeedKBps = v;
                cfg.NativeDir = chkNativeDir.Checked;
                cfg.LimitEnabled = chkLimit.Checked;
                if (int.TryParse(tLimit.Text.Trim(), out v) && v > 0) cfg.LimitMBps = v;
                if (int.TryParse(tFloor.Text.Trim(), out v) && v >= 0) cfg.FloorKBps = v;
                // A failed write is reported through Cfg.SaveFailed, and the dialog still closes
                // with the new values kept in cfg.
                cfg.Save();
                f.Close();
                AppendLog("[设置] 重试 " + cfg.Retry + " 次，间隔 " + cfg.WaitSec + " 秒，同名：" + cbConflict.Text
                    + "，限速 " + (cfg.SpeedKBps > 0 ? cfg.SpeedKBps + " KB/s" : "不限"));
            };
            DlgScale(f);
            ShotDialog(f, "dlg_adv");
            // Modal. Cancel closes without touching cfg, because values are only copied over in
            // the save handler.
            f.ShowDialog(this);
        }
    }
}
