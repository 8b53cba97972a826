/*
 * Builds the two cards of the main window and the drop-down menus behind their "更多" buttons.
 * BuildLeft lays out the local-file card and BuildRight the device and remote-folder card. Both
 * store their inputs, lists and labels in form fields that other handlers read, such as lvLocal,
 * txtLocalPath, lvDev, txtRemote, lblMount and lblScanInfo. BarButton and CaretButton make the
 * toolbar buttons. BuildMenu turns label/code pairs into a ContextMenuStrip whose items dispatch
 * through a switch to form actions. The menus are rebuilt each time a "更多" button is clicked, and
 * tooltips are attached only if tips already exists when the builders run.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace LanTransfer
{
// ========================= 主界面 ============================

    public partial class MainForm : Form
    {
        /// <summary>
        /// Each entry is read as [text, code]. An entry whose text is "-" becomes a separator and
        /// its code is ignored; any other entry must have at least two elements, or entry[1]
        /// throws.
        /// </summary>
        private ContextMenuStrip BuildMenu(string[][] items)
        {
            var menu = new ContextMenuStrip();
            menu.Font = Ui.FBody();
            menu.ShowImageMargin = false;
            menu.Padding = new Padding(2, 4, 2, 4);
            foreach (string[] entry in items)
            {
                if (entry[0] == "-")
                {
                    menu.Items.Add(new ToolStripSeparator());
                    continue;
                }
                var item = new ToolStripMenuItem(entry[0]);
                // Copying the code into a local declared inside the loop gives each item's click
                // lambda its own value, so every item dispatches to its own action rather than
                // sharing one variable.
                string code = entry[1];
                item.Click += (s, e) =>
                {
                    // A code that matches no case makes the click do nothing; no error is shown.
                    switch (code)
                    {
                        case "scan": ScanLan(); break;
                        case "recv": ShowReceiverDialog(); break;
                        case "send": ShowSendDialog(); break;
                        case "recent": ShowRecentDialog(); break;
                        case "add": EditDevice(null); break;
                        case "cred": EditSelectedDevice(); break;
                        case "connect": ConnectSelected(false); break;
                        case "disconnect": DisconnectSelected(); break;
                        case "proto": EditProtocols(); break;
                        case "bench": RunBench(); break;
                        case "diag": ExportDiagnostics(); break;
                        case "tmp": ShowTmpDialog(); break;
                        case "help": ShowHelp(); break;
                        case "all": SelectAll(); break;
                        // Clears the selection in the local list, then calls UpdateSel so the
                        // selection summary in the footer reflects the empty selection.
                        case "none":
                            lvLocal.SelectedItems.Clear();
                            UpdateSel();
                            break;
                        case "pack": DoPack(false); break;
                        case "open": OpenTarget(); break;
                        case "adv": ShowAdvancedDialog(); break;
                        // Same behaviour as the "浏览…" button: the dialog opens at whatever is
                        // typed in the path box, and cancelling leaves the current listing as it
                        // is.
                        case "folder":
                            var dlg = new FolderBrowserDialog();
                            dlg.SelectedPath = txtLocalPath.Text;
                            if (dlg.ShowDialog() == DialogResult.OK)
                                LoadLocal(dlg.SelectedPath);
                            break;
                    }
                };
                menu.Items.Add(item);
            }
            return menu;
        }

        /// <summary>
        /// Makes a secondary-style auto-sized toolbar button with a 6-pixel right margin so buttons
        /// placed in a row stay spaced apart. The tooltip is set only when the shared tips
        /// component exists and the text is non-empty, so passing null or "" just skips it.
        /// </summary>
        private FlatButton BarButton(string text, string tipText, EventHandler onClick)
        {
            var btn = new FlatButton();
            btn.Kind = BtnKind.Secondary;
            btn.Text = text;
            btn.AutoSize = true;
            btn.Padding = new Padding(12, 5, 12, 5);
            btn.Margin = new Padding(0, 0, 6, 0);
            btn.Click += onClick;
            if (tips != null && !string.IsNullOrEmpty(tipText))
                tips.SetToolTip(btn, tipText);
            return btn;
        }

        /// <summary>
        /// Builds on BarButton and turns on the caret. The size is then set to
        /// GetPreferredSize(Size.Empty), which measures with no size limit, and this is done after
        /// ShowCaret is set so the measurement runs with the caret enabled.
        /// </summary>
        private FlatButton CaretButton(string text, string tipText, EventHandler onClick)
        {
            FlatButton btn = BarButton(text, tipText, onClick);
            btn.ShowCaret = true;
            btn.Size = btn.GetPreferredSize(Size.Empty);
            return btn;
        }

        /// <summary>
        /// Lays out a single-column table of four rows: header, path row, file list and footer. The
        /// two auto-size rows at the top and the footer keep their natural height, and the list row
        /// takes everything left over.
        /// </summary>
        private void BuildLeft(Control host)
        {
            host.BackColor = Ui.Bg;
            host.Padding = new Padding(14, 8, 7, 10);
            // gbLeft and card refer to the same CardBox, so later code that reaches the left card
            // through gbLeft sees this instance.
            CardBox card = gbLeft = new CardBox();
            card.Bare = true;
            card.Padding = new Padding(16, 14, 16, 12);
            card.Dock = DockStyle.Fill;
            host.Controls.Add(card);

            var layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 4;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            card.Controls.Add(layout);

            // 标题行
            var header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.AutoSize = true;
            header.ColumnCount = 3;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The middle column takes 100% of the spare width, which keeps the title at the left
            // and pushes the icon panel to the right edge however wide the window is.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.Margin = new Padding(0, 0, 0, 8);
            var title = new Label();
            title.Text = "本地文件";
            title.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
            title.ForeColor = Ui.Ink;
            title.AutoSize = true;
            title.Anchor = AnchorStyles.Left;
            title.Margin = new Padding(0, 0, 8, 0);
            header.Controls.Add(title, 0, 0);
            var hint = new Label();
            hint.Text = "";
            hint.ForeColor = Ui.Muted;
            hint.AutoSize = true;
            hint.Anchor = AnchorStyles.Left;
            header.Controls.Add(hint, 1, 0);
            // The hint starts empty and is kept in lblLocalHint so its text can be filled in after
            // the builder runs.
            lblLocalHint = hint;
            var icons = new FlowLayoutPanel();
            icons.AutoSize = true;
            icons.WrapContents = false;
            icons.Margin = new Padding(0);
            icons.Anchor = AnchorStyles.Right;
            icons.Controls.Add(BarButton("上一级", "回到上一级目录", (s, e) => GoUpLocal()));
            // Refresh reloads localPath, not the text box, so a path typed but not yet confirmed
            // with Enter is ignored by this button.
            icons.Controls.Add(BarButton("刷新", "重新读取当前文件夹", (s, e) => LoadLocal(localPath)));
            icons.Controls.Add(CaretButton("更多", "全选、取消勾选、打开文件夹…", (s, e) =>
            {
                ContextMenuStrip menu = BuildMenu(new[]
                {
                    new[] { "全选", "all" },
                    new[] { "取消勾选", "none" },
                    new[] { "-", "" },
                    new[] { "打开文件夹…", "folder" }
                });
                // Places the menu just below the icon panel with its right edge about 6 pixels
                // past the panel's right edge. For example, with icons 200 wide and a menu 150
                // wide, x = 200 − 150 + 6 = 56.
                menu.Show(icons, new Point(icons.Width - menu.Width + 6, icons.Height));
            }));
            header.Controls.Add(icons, 2, 0);
            layout.Controls.Add(header, 0, 0);

            // 路径行
            var pathRow = new TableLayoutPanel();
            pathRow.Dock = DockStyle.Fill;
            pathRow.AutoSize = true;
            pathRow.ColumnCount = 3;
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pathRow.Margin = new Padding(0, 0, 0, 10);
            cbDrives = new ComboBox();
            cbDrives.DropDownStyle = ComboBoxStyle.DropDownList;
            cbDrives.Width = 80;
            cbDrives.Margin = new Padding(0, 3, 8, 3);
            // Choosing a drive sets localPath to the drive text and loads it. suppressDriveEvent
            // lets code change the selection without triggering a reload, and the null check
            // covers a cleared selection.
            cbDrives.SelectedIndexChanged += (s, e) =>
            {
                if (suppressDriveEvent || cbDrives.SelectedItem == null) return;
                localPath = cbDrives.SelectedItem.ToString();
                LoadLocal(localPath);
            };
            pathRow.Controls.Add(cbDrives, 0, 0);
            txtLocalPath = new TextBox();
            txtLocalPath.Text = localPath;
            txtLocalPath.Dock = DockStyle.Fill;
            txtLocalPath.Margin = new Padding(0, 4, 8, 4);
            // Enter loads exactly what is typed. Unlike the drive combo, this handler does not
            // assign localPath itself.
            txtLocalPath.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) LoadLocal(txtLocalPath.Text);
            };
            pathRow.Controls.Add(txtLocalPath, 1, 0);
            var browse = new FlatButton();
            browse.Text = "浏览…";
            browse.AutoSize = true;
            browse.Padding = new Padding(12, 4, 12, 4);
            browse.Anchor = AnchorStyles.Left;
            browse.Margin = new Padding(0, 4, 0, 2);
            browse.Click += (s, e) =>
            {
                var dlg = new FolderBrowserDialog();
                dlg.SelectedPath = txtLocalPath.Text;
                if (dlg.ShowDialog() == DialogResult.OK)
                    LoadLocal(dlg.SelectedPath);
            };
            pathRow.Controls.Add(browse, 2, 0);
            layout.Controls.Add(pathRow, 0, 1);

            // 文件列表
            lvLocal = MakeListView(true);
            Ui.StyleList(lvLocal);
            Ui.SetRowHeight(lvLocal, 30);
            lvLocal.Columns.Add("名称", 320, HorizontalAlignment.Left);
            lvLocal.Columns.Add("大小", 90, HorizontalAlignment.Right);
            lvLocal.Columns.Add("修改时间", 140, HorizontalAlignment.Left);
            // Double-clicking goes through OpenSelectedLocal; the footer tip "双击进入文件夹" describes
            // this gesture.
            lvLocal.DoubleClick += (s, e) => OpenSelectedLocal();
            // ItemSelectionChanged fires once per item whose state changes, so UpdateSel can run
            // several times during a single multi-item selection change.
            lvLocal.ItemSelectionChanged += (s, e) => UpdateSel();
            layout.Controls.Add(lvLocal, 0, 2);

            // 底部状态
            var footer = new TableLayoutPanel();
            footer.Dock = DockStyle.Fill;
            footer.AutoSize = true;
            footer.ColumnCount = 2;
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.Margin = new Padding(0, 10, 0, 0);
            lblSel = new Label();
            lblSel.Text = "未选择";
            lblSel.ForeColor = Ui.Muted;
            lblSel.AutoSize = true;
            lblSel.Anchor = AnchorStyles.Left;
            lblSel.Margin = new Padding(2, 0, 0, 0);
            footer.Controls.Add(lblSel, 0, 0);
            var tip = new Label();
            tip.Text = "双击进入文件夹";
            tip.ForeColor = Ui.Muted;
            tip.AutoSize = true;
            tip.Anchor = AnchorStyles.Right;
            footer.Controls.Add(tip, 1, 0);
            layout.Controls.Add(footer, 0, 3);
        }

        /// <summary>
        /// Lays out a single-column table of five rows: header, device list, target-folder row,
        /// remote list and footer. The two list rows split the spare height 44:56; with 500 pixels
        /// left over, the device list gets 220 and the remote list 280.
        /// </summary>
        private void BuildRight(Control host)
        {
            host.BackColor = Ui.Bg;
            host.Padding = new Padding(7, 8, 14, 10);
            // gbRight and card refer to the same CardBox, matching how BuildLeft sets gbLeft.
            CardBox card = gbRight = new CardBox();
            card.Bare = true;
            card.Padding = new Padding(16, 14, 16, 12);
            card.Dock = DockStyle.Fill;
            host.Controls.Add(card);

            var layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 5;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 44f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 56f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            card.Controls.Add(layout);

            // 标题行
            var header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.AutoSize = true;
            // Four columns: the title, a stretching count label, then the add and more buttons
            // pushed to the right edge.
            header.ColumnCount = 4;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.Margin = new Padding(0, 0, 0, 8);
            var title = new Label();
            title.Text = "目标设备";
            title.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
            title.ForeColor = Ui.Ink;
            title.AutoSize = true;
            title.Anchor = AnchorStyles.Left;
            title.Margin = new Padding(0, 0, 10, 0);
            header.Controls.Add(title, 0, 0);
            var count = new Label();
            count.Text = "";
            count.ForeColor = Ui.Ok;
            count.AutoSize = true;
            count.Anchor = AnchorStyles.Left;
            header.Controls.Add(count, 1, 0);
            // The count label starts empty and is kept in lblDevCount for later text. Its colour
            // comes from Ui.Ok.
            lblDevCount = count;
            // Built inline rather than through BarButton but with the same style, padding and
            // margin. Here the tooltip is guarded only by the null check on tips.
            var add = new FlatButton();
            add.Kind = BtnKind.Secondary;
            add.Text = "＋ 添加设备";
            add.AutoSize = true;
            add.Padding = new Padding(12, 5, 12, 5);
            add.Margin = new Padding(0, 0, 6, 0);
            add.Anchor = AnchorStyles.Right;
            add.Click += (s, e) => EditDevice(null);
            if (tips != null) tips.SetToolTip(add, "手动填 IP、共享名和账号密码");
            header.Controls.Add(add, 2, 0);
            var more = new FlatButton();
            more.Kind = BtnKind.Secondary;
            more.Text = "更多";
            more.ShowCaret = true;
            more.AutoSize = true;
            more.Padding = new Padding(12, 5, 12, 5);
            more.Margin = new Padding(0, 0, 0, 0);
            more.Anchor = AnchorStyles.Right;
            if (tips != null) tips.SetToolTip(more, "扫描局域网、连接 / 断开、编辑凭据、测速选优…");
            // A new menu is built on every click, so each click gets a fresh ContextMenuStrip from
            // BuildMenu.
            more.Click += (s, e) =>
            {
                ContextMenuStrip menu = BuildMenu(new[]
                {
                    new[] { "扫描局域网", "scan" },
                    new[] { "-", "" },
                    new[] { "连接 / 打开远端", "connect" },
                    new[] { "断开", "disconnect" },
                    new[] { "编辑凭据…", "cred" },
                    new[] { "测速选优", "bench" },
                    new[] { "协议设置…", "proto" },
                    new[] { "-", "" },
                    new[] { "导出诊断包", "diag" },
                    new[] { "打包缓存…", "tmp" }
                });
                // Same right-edge alignment as the left card's menu, but with an 8-pixel offset,
                // placed directly under the button.
                menu.Show(more, new Point(more.Width - menu.Width + 8, more.Height));
            };
            header.Controls.Add(more, 3, 0);
            layout.Controls.Add(header, 0, 0);

            // 设备列表
            lvDev = MakeListView(false);
            Ui.StyleList(lvDev);
            Ui.SetRowHeight(lvDev, 34);
            lvDev.Columns.Add("设备名", 150, HorizontalAlignment.Left);
            lvDev.Columns.Add("IP 地址", 118, HorizontalAlignment.Left);
            lvDev.Columns.Add("共享", 62, HorizontalAlignment.Left);
            lvDev.Columns.Add("协议", 86, HorizontalAlignment.Left);
            lvDev.Columns.Add("实测/选用", 130, HorizontalAlignment.Left);
            lvDev.Columns.Add("状态", 62, HorizontalAlignment.Left);
            // Double-clicking a device calls ConnectSelected(true), while the menu's "connect"
            // entry calls ConnectSelected(false). The two entry points differ only in this
            // argument.
            lvDev.DoubleClick += (s, e) => ConnectSelected(true);
            // Changing the selected device refreshes lblMount through UpdateMountLabel.
            lvDev.SelectedIndexChanged += (s, e) => UpdateMountLabel();
            layout.Controls.Add(lvDev, 0, 1);

            // 目标目录行
            var dirRow = new TableLayoutPanel();
            dirRow.Dock = DockStyle.Fill;
            dirRow.AutoSize = true;
            dirRow.ColumnCount = 4;
            dirRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            dirRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            dirRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            dirRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            dirRow.Margin = new Padding(0, 10, 0, 8);
            var dirLabel = new Label();
            dirLabel.Text = "目标目录";
            dirLabel.AutoSize = true;
            dirLabel.Anchor = AnchorStyles.Left;
            dirLabel.Margin = new Padding(0, 0, 8, 0);
            dirRow.Controls.Add(dirLabel, 0, 0);
            txtRemote = new TextBox();
            txtRemote.Dock = DockStyle.Fill;
            txtRemote.Margin = new Padding(0, 4, 8, 4);
            // Enter loads the remote path exactly as typed in txtRemote.
            txtRemote.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) LoadRemote(txtRemote.Text);
            };
            dirRow.Controls.Add(txtRemote, 1, 0);
            var newDir = new FlatButton();
            newDir.Text = "新建文件夹";
            newDir.AutoSize = true;
            newDir.Padding = new Padding(12, 4, 12, 4);
            newDir.Anchor = AnchorStyles.Left;
            newDir.Margin = new Padding(0, 2, 6, 2);
            // Creating a folder and going up a level are handed to MakeRemoteDir and RemoteUp.
            // This row only wires the buttons.
            newDir.Click += (s, e) => MakeRemoteDir();
            dirRow.Controls.Add(newDir, 2, 0);
            var up = new FlatButton();
            up.Text = "上级目录";
            up.AutoSize = true;
            up.Padding = new Padding(12, 4, 12, 4);
            up.Anchor = AnchorStyles.Left;
            up.Margin = new Padding(0, 2, 0, 2);
            up.Click += (s, e) => RemoteUp();
            dirRow.Controls.Add(up, 3, 0);
            layout.Controls.Add(dirRow, 0, 2);

            // 远端列表
            lvRemote = MakeListView(false);
            Ui.StyleList(lvRemote);
            Ui.SetRowHeight(lvRemote, 28);
            lvRemote.Columns.Add("名称", 330, HorizontalAlignment.Left);
            lvRemote.Columns.Add("大小", 90, HorizontalAlignment.Right);
            // Double-clicking a remote entry goes through OpenSelectedRemote. The remote list has
            // only name and size columns.
            lvRemote.DoubleClick += (s, e) => OpenSelectedRemote();
            layout.Controls.Add(lvRemote, 0, 3);

            // 底部状态
            var footer = new TableLayoutPanel();
            footer.Dock = DockStyle.Fill;
            footer.AutoSize = true;
            footer.ColumnCount = 3;
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.Margin = new Padding(0, 10, 0, 0);
            // lblMount starts as "未连接" and sits in the stretching column, so the cancel button and
            // scan info stay right-aligned.
            lblMount = new Label();
            lblMount.Text = "未连接";
            lblMount.ForeColor = Ui.Muted;
            lblMount.AutoSize = true;
            lblMount.Anchor = AnchorStyles.Left;
            lblMount.Margin = new Padding(2, 0, 0, 0);
            footer.Controls.Add(lblMount, 0, 0);
            // The cancel button starts hidden and is kept in btnScanCancel so it can be shown
            // while a scan runs.
            var cancel = new FlatButton();
            cancel.Kind = BtnKind.Secondary;
            cancel.Text = "取消扫描";
            cancel.AutoSize = true;
            cancel.Padding = new Padding(10, 3, 10, 3);
            cancel.Margin = new Padding(0, 0, 8, 0);
            cancel.Visible = false;
            // The click only sets scanCancel and changes the status text. It neither waits for nor
            // ends a scan itself, so a scan stops only when it checks scanCancel.
            cancel.Click += (s, e) =>
            {
                scanCancel = true;
                // The handler uses lblScanInfo, which is assigned a few lines later. This works
                // because the lambda runs only at click time, after BuildRight has finished.
                lblScanInfo.Text = "正在停止扫描…";
            };
            btnScanCancel = cancel;
            footer.Controls.Add(cancel, 1, 0);
            // lblScanInfo sits in the last auto-size column at the right end of the footer, starts
            // empty, and is where scan progress and the stopping message appear.
            lblScanInfo = new Label();
            lblScanInfo.Text = "";
            lblScanInfo.ForeColor = Ui.Muted;
            lblScanInfo.AutoSize = true;
            lblScanInfo.Anchor = AnchorStyles.Right;
            footer.Controls.Add(lblScanInfo, 2, 0);
            layout.Controls.Add(footer, 0, 4);
        }
    }
}
