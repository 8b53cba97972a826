/*
 * Main window of the app: the constructor loads settings, builds the layout, tray icon and LAN
 * discovery responder, hooks file drag-and-drop, lists drives and the home folder, and then reads
 * the command line. OnShown resizes everything by the DPI factor, clamps and centres the window,
 * pulls it briefly to the front, and then queues whichever self-test or screenshot routine the
 * static flags or arguments ask for. Top-bar buttons are repositioned whenever the panel or the
 * auto-sized buttons change size. Trace writes timestamped lines to a log in the settings folder
 * and is callable from anywhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LanTransfer
{
    public partial class MainForm : Form
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Loaded once in the constructor; later read by the tray minimise handler, the self-test
        /// and the dialog test.
        /// </summary>
        Cfg cfg;
        /// <summary>
        /// The local list starts in the user profile folder; the constructor lists it right after
        /// filling the drive box.
        /// </summary>
        string localPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), remotePath = "";
        List<string> selectedItems = new List<string>();
        CopyEngine engine;
        /// <summary>
        /// volatile so a write on one thread is seen by a read on another without a cached copy.
        /// </summary>
        volatile bool transferring;
        bool paused;
        bool suppressDriveEvent;
        bool columnsScaled;
        bool uiTest;
        bool dirTest;
        string lastArchive = "";

        /// <summary>
        /// Cross-thread flags, volatile for the same reason as transferring.
        /// </summary>
        volatile bool scanning, scanCancel, packing, packCancel;
        FlatButton btnScanCancel;
        ConflictAction bulkConflict;
        bool bulkConflictSet;

        SplitContainer split;
        Panel topPanel, bottomPanel;
        MarkBox markBox;
        Label titleLabel, subLabel;
        CardBox gbLeft, gbRight, gbLog;
        ComboBox cbDrives;
        TextBox txtLocalPath;
        ListView lvLocal;
        Label lblSel;
        ListView lvDev;
        TextBox txtRemote;
        ListView lvRemote;
        Label lblMount;
        ComboBox cbThreads, cbStreams;
        TextBox txtSubdir;
        RadioButton rbZip, rbTar;
        FlatButton btnStart, btnStop, btnPackOnly, btnOpenTarget, btnTmp, btnPause;
        SlimBar pb;
        Label lblPct, lblSpeed, lblEta, lblFiles, lblStatus;
        TextBox txtLog;
        Label lblScanInfo, lblLocalHint, lblDevCount;
        ToolTip tips;
        FlatButton btnTopMore;
        NotifyIcon tray;
        LanDiscoveryResponder discovery;
        ReceiverServer receiverServer;
        /// <summary>
        /// Set from outside this class; OnShown reads them to choose a test routine, and DlgShot
        /// also makes ShotDialog capture and close dialogs.
        /// </summary>
        public static bool AutoCloseTmpDialog, AutoConfirmTmpDelete, DlgShot, RecvShot, HelpShot, MainShot, SelTest;
        FlatButton btnHelp;
        bool suppressSelUpdate;
        volatile int selGen;
        Panel advPanel;
        ComboBox cbConflict;
        TextBox txtSpeed;
        CheckBox chkNativeDir;
        /// <summary>
        /// Verbatim string literal, so its line breaks and bullet layout are kept as written.
        /// </summary>
        const string HelpFallback =
@"局域网快传 —— 同一局域网里，把文件从这台电脑直接送到那台电脑。

两种传法
· 共享 / NAS：对方开着 SMB、FTP、SFTP 或 WebDAV。扫描局域网 → 选设备 → 连接 → 选目标目录 → 开始传输。
· 接收端：对方也打开本软件，点「更多 → 接收文件…」，把 6 位配对码告诉你；你点「更多 → 发送到接收端…」，填地址、端口、配对码。

传输控制
· 暂停 / 继续：逐文件传输生效；robocopy 目录任务不支持。
· 限速：高级里填 KB/s，0 = 不限速；只对逐文件传输生效。
· 同名策略：覆盖 / 跳过 / 自动重命名 / 每次询问；接收端遇到同名文件会自动另存为「名字 (1)」。
· 断点续传：逐文件传输中断后重传，从已传字节继续。
· 打包停止：打包时点停止会真正取消，并清掉未完成的临时压缩包。

安全与路径
· 接收端网页不显示配对码或保存路径；配对码只在本机接收窗口里看。
· 目标子目录/新建文件夹只能填相对名称，不能用盘符、绝对路径或「..」。
· SFTP 首次连接会记住主机指纹；指纹变化会拒绝连接。确认服务器换密钥后，可在「编辑设备」里重置指纹。

完整说明请查看程序同目录的「使用说明.txt」。";

        public MainForm()
        {
            Trace("ctor:start");
            // Settings come first because the tray minimise handler and the test routines read
            // cfg.
            cfg = Cfg.Load();
            Trace("ctor:cfg");
            Text = "局域网快传  v2.0.3 — 同一局域网内直接传文件";
            Font = new Font("Microsoft YaHei UI", 9f);
            // Dpi scaling with 96-based dimensions means all literal sizes here are 96-DPI pixels;
            // OnShown later divides CurrentAutoScaleDimensions by 96 to get the factor.
            AutoScaleMode = AutoScaleMode.Dpi;
            // If extraction fails the form keeps its default icon, and the tray uses Icon or the
            // system application icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            AutoScaleDimensions = new SizeF(96, 96);
            Size = new Size(1240, 820);
            MinimumSize = new Size(980, 660);
            StartPosition = FormStartPosition.CenterScreen;
            Trace("size " + Width + "x" + Height);
            BuildUi();
            Trace("ctor:ui");
            // Static event, so it can be raised from any thread; the message is marshalled through
            // SafeUi and any exception is swallowed, so a failed save only adds a log line.
            Cfg.SaveFailed += msg =>
            {
                try
                {
                    SafeUi(() => AppendLog("配置保存失败：" + msg));
                }
                catch { }
            };
            SetupTray();
            // The lambda reads receiverServer each time it is called, so it reports 0 while no
            // receiver exists and the live port once one starts, without restarting the responder.
            // A failure to create or start it is ignored and the app runs without discovery.
            try { discovery = new LanDiscoveryResponder(() => receiverServer == null ? 0 : receiverServer.Port); discovery.Start(); } catch { }
            AllowDrop = true;
            // Only file lists get the Copy effect; anything else shows the no-drop cursor, so
            // DragDrop only fires for file drops.
            DragEnter += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    e.Effect = DragDropEffects.Copy;
                else
                    e.Effect = DragDropEffects.None;
            };
            DragDrop += (s, e) =>
            {
                // The as-cast gives null when the data is not a string array, and that null is
                // passed on unchanged.
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                HandleDroppedPaths(paths);
            };
            FillDrives();
            LoadLocal(localPath);
            Trace("ctor:local");
            LoadDeviceRows();
            Trace("ctor:devices");
            FormClosing += OnFormClosing;
            Trace("ctor:done");
            try
            {
                // args[0] is the executable path, so the mode is args[1]: "--uitest" sets uiTest
                // only, while "--dirtest" sets both uiTest and dirTest. Parsing here is early
                // enough because the run is only queued in OnShown.
                string[] args = Environment.GetCommandLineArgs();
                uiTest = args.Length > 1 && (args[1] == "--uitest" || args[1] == "--dirtest");
                dirTest = args.Length > 1 && args[1] == "--dirtest";
            }
            catch { }
        }

        /// <summary>
        /// Self-test: mounts the first saved device, lists its share, generates test files, selects
        /// them and starts a transfer into the "_uitest" subfolder. Any exception ends the run and
        /// is written to the trace.
        /// </summary>
        void RunUiTest()
        {
            try
            {
                Trace("uitest:start");
                var d = cfg.Devices[0];
                string umsg, unewshare;
                // The password is decrypted only for this call. If the mount succeeds under a
                // share name that differs from the saved one (compared case-insensitively), the
                // device is updated and upserted so later runs use the working name.
                bool umounted = NetUtil.MountEx(d.Ip, d.LastShare, d.User, Crypto.Dec(d.Pwd), out umsg, out unewshare, AppendLog);
                if (umounted && !string.Equals(unewshare, d.LastShare, StringComparison.OrdinalIgnoreCase))
                {
                    d.LastShare = unewshare;
                    cfg.Upsert(d);
                }
                Trace("uitest:mount " + umounted + " " + umsg);
                LoadRemote(NetUtil.Unc(d.Ip, d.LastShare));
                Trace("uitest:remote items " + lvRemote.Items.Count);
                // Lets the remote listing paint before the slow file generation starts.
                Application.DoEvents();
                // The source folder is deleted and recreated, so each run starts from exactly the
                // generated files.
                string src = Path.Combine(Path.GetTempPath(), dirTest ? "lt_dirtest" : "lt_uitest");
                if (Directory.Exists(src)) Directory.Delete(src, true);
                Directory.CreateDirectory(src);
                string[] args = Environment.GetCommandLineArgs();
                int mult = 1;
                // Optional size multiplier: each test file is mult chunks of 1 MiB. For example,
                // "--uitest 50" makes two 50 MiB files; a non-number or any value below 1 gives 1.
                if (args.Length > 2) { try { mult = Math.Max(1, int.Parse(args[2])); } catch { mult = 1; } }
                byte[] chunk = new byte[1024 * 1024];
                // A fixed seed gives identical file contents on every run.
                new Random(7).NextBytes(chunk);
                if (dirTest)
                {
                    // Directory mode builds nested empty folders, an empty folder at the root, two
                    // binary files in sub1 and a text file with a non-ASCII name. Only the
                    // "onlydir" folder is under src, so the selection is a single directory.
                    string root = Path.Combine(src, "onlydir");
                    Directory.CreateDirectory(Path.Combine(root, "sub1", "sub2", "empty"));
                    Directory.CreateDirectory(Path.Combine(root, "empty-at-root"));
                    for (int i = 0; i < 2; i++)
                        using (var wdir = File.Create(Path.Combine(root, "sub1", "d" + i + ".bin")))
                            for (int k = 0; k < mult; k++) wdir.Write(chunk, 0, chunk.Length);
                    File.WriteAllText(Path.Combine(root, "根文件.txt"), "dirtest");
                }
                else
                {
                    for (int i = 0; i < 2; i++)
                        using (var wdir = File.Create(Path.Combine(src, "f" + i + ".bin")))
                            for (int k = 0; k < mult; k++) wdir.Write(chunk, 0, chunk.Length);
                }
                LoadLocal(src);
                SelectAll();
                Application.DoEvents();
                Trace("uitest:selected " + selectedItems.Count);
                txtSubdir.Text = "_uitest";
                StartTransfer();
                Trace("uitest:transfer started, transferring=" + transferring);
            }
            catch (Exception ex) { Trace("uitest:error " + ex.Message); }
        }

        /// <summary>
        /// The file is opened per call, so no handle stays open. Any failure, such as a missing
        /// folder, is swallowed so tracing never breaks the caller. Lines are UTF-8, end in CRLF
        /// and start with a millisecond time of day.
        /// </summary>
        public static void Trace(string s)
        {
            try { File.AppendAllText(Path.Combine(Cfg.Dir, "trace.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + "\r\n", System.Text.Encoding.UTF8); } catch { }
        }

        /// <summary>对话框按当前监视器 DPI 放大，避免 100%DPI 模式下按钮出框、文字被挤（不靠 WM_DPICHANGED）</summary>
        static float DlgScale(Form f)
        {
            float s;
            using (var g = f.CreateGraphics()) s = g.DpiX / 96f;
            // Worked example: at 144 DPI, DpiX / 96 is 1.5 and the whole form is scaled by 1.5.
            // Below 1.01 nothing is scaled and 1 is returned, and the factor is capped at 4. The
            // return value lets the caller scale its own numbers to match.
            if (s < 1.01f) return 1f;
            if (s > 4f) s = 4f;
            f.Scale(new SizeF(s, s));
            return s;
        }

        /// <summary>
        /// Must be called before the dialog is shown, because it hooks Shown. The WinForms timer
        /// ticks on the UI thread after 900 ms, giving layout and painting time to finish. The
        /// dialog is saved as name.png in the settings folder and then closed even if the capture
        /// failed.
        /// </summary>
        void ShotDialog(Form f, string name)
        {
            if (!DlgShot) return;
            f.Shown += (sd, ev) =>
            {
                var tm = new Timer { Interval = 900 };
                tm.Tick += (a, b) =>
                {
                    tm.Stop();
                    try
                    {
                        var bmp = new Bitmap(f.Width, f.Height);
                        f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                        bmp.Save(Path.Combine(Cfg.Dir, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                        bmp.Dispose();
                        Trace(string.Format("dlgshot:{0} {1}x{2}", name, f.Width, f.Height));
                    }
                    catch (Exception ex) { Trace("dlgshot-error " + ex.Message); }
                    f.Close();
                };
                tm.Start();
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // Factor from the current scaling, never below 1. At 144 DPI it is 1.5, giving
                // 1860x1230 with a minimum of 1500x1020, which the next lines clip to the working
                // area.
                float dpi = CurrentAutoScaleDimensions.Width / 96f;
                if (dpi < 1f) dpi = 1f;
                Size = new Size((int)(1240 * dpi), (int)(820 * dpi));
                MinimumSize = new Size((int)(1000 * dpi), (int)(680 * dpi));
                Rectangle sw = Screen.FromControl(this).WorkingArea;
                if (Width > sw.Width) Width = sw.Width - 10;
                if (Height > sw.Height) Height = sw.Height - 10;
                if (topPanel != null) topPanel.Height = (int)(84 * dpi);
                if (markBox != null)
                {
                    markBox.Size = new Size((int)(34 * dpi), (int)(34 * dpi));
                    markBox.Left = (int)(24 * dpi);
                    // Centres the mark vertically; the title sits just above the panel's middle
                    // and the subtitle just below it.
                    markBox.Top = (topPanel.Height - markBox.Height) / 2;
                    if (titleLabel != null)
                    {
                        titleLabel.Left = markBox.Right + (int)(14 * dpi);
                        titleLabel.Top = topPanel.Height / 2 - titleLabel.Height - (int)(1 * dpi);
                        if (subLabel != null) { subLabel.Left = titleLabel.Left + (int)(2 * dpi); subLabel.Top = topPanel.Height / 2 + (int)(1 * dpi); }
                    }
                }
                LayoutTopBar();
                // Runs once now and again after queued messages, so the buttons are placed again
                // once any pending size changes have been processed.
                BeginInvoke(new Action(LayoutTopBar));
                if (bottomPanel != null) bottomPanel.Height = (int)(244 * dpi);
                Padding cardPad = new Padding((int)(16 * dpi), (int)(14 * dpi), (int)(16 * dpi), (int)(12 * dpi));
                if (gbLeft != null) gbLeft.Padding = cardPad;
                if (gbRight != null) gbRight.Padding = cardPad;
                if (gbLog != null) gbLog.Padding = new Padding((int)(16 * dpi), (int)(10 * dpi), (int)(16 * dpi), (int)(12 * dpi));
                ScaleColumns(new[] { lvLocal, lvDev, lvRemote }, dpi);
                // The splitter is set to 47% of the width but at least 430, and only when the
                // split is wider than 600; for example, 1200 gives 564.
                if (split != null && split.Width > 600)
                    split.SplitterDistance = Math.Max(430, (int)(split.Width * 0.47));
            }
            catch { }
            /* 屏幕再裁一次 + 居中 */
            try
            {
                // A second, independent clamp with an 8 px margin and then centring. It is in its
                // own try block, so it still runs if the scaling block above threw partway
                // through.
                Rectangle sw = Screen.FromControl(this).WorkingArea;
                if (Width > sw.Width - 8) Width = sw.Width - 8;
                if (Height > sw.Height - 8) Height = sw.Height - 8;
                Left = sw.Left + (sw.Width - Width) / 2;
                Top = sw.Top + (sw.Height - Height) / 2;
            }
            catch { }
            try { Ui.ForceForeground(this); } catch { }
            try
            {
                // Stays TopMost for 800 ms to get in front at start-up, then drops TopMost and
                // activates; the timer stops and disposes itself on its first tick.
                TopMost = true;
                var ft = new Timer { Interval = 800 };
                ft.Tick += (a, b) => { ft.Stop(); ft.Dispose(); TopMost = false; Activate(); };
                ft.Start();
            }
            catch { }
            Trace(string.Format("shown {0}x{1}, split {2}, dpi {3}, cur {4}", Width, Height, split == null ? -1 : split.SplitterDistance, DpiText(), CurrentAutoScaleDimensions));
            try
            {
                Trace(string.Format("bounds top={0} splitTop={1} splitH={2} local={3} dev={4} rem={5} pb={6} log={7}",
                    topPanel.Height, split.Top, split.Height, lvLocal.Bounds, lvDev.Bounds, lvRemote.Bounds, pb.Bounds, txtLog.Bounds));
            }
            catch { }
            // Test routines are queued with BeginInvoke, so they run after OnShown returns and the
            // window is on screen.
            if (uiTest) BeginInvoke(new Action(RunUiTest));
            if (SelTest) BeginInvoke(new MethodInvoker(() =>
            {
                // Times a select-all, then after 12 s traces the selection label again to compare
                // with the first reading, saves selall.png and closes the app.
                DateTime t0 = DateTime.UtcNow;
                SelectAll();
                Trace(string.Format("seltest:selected={0} ms={1:0} label={2}", lvLocal.SelectedItems.Count,
                    (DateTime.UtcNow - t0).TotalMilliseconds, lblSel.Text));
                var tm = new Timer { Interval = 12000 };
                tm.Tick += (a, b) =>
                {
                    tm.Stop();
                    Trace("seltest:after label=" + lblSel.Text);
                    try
                    {
                        var bmp = new Bitmap(Width, Height);
                        DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                        bmp.Save(Path.Combine(Cfg.Dir, "selall.png"), System.Drawing.Imaging.ImageFormat.Png);
                        bmp.Dispose();
                    }
                    catch (Exception ex) { Trace("seltest:shot-error " + ex.Message); }
                    Close();
                };
                tm.Start();
            }));
            // Each of these opens its dialog and closes the main form once the dialog returns.
            // Because of the else, HelpShot also suppresses the DlgShot routine.
            if (RecvShot) BeginInvoke(new MethodInvoker(() => { try { ShowReceiverDialog(); Trace("recvshot:closed"); } catch (Exception ex) { Trace("recvshot:error " + ex); } Close(); }));
            if (HelpShot) BeginInvoke(new MethodInvoker(() => { try { ShowHelp(); Trace("helpshot:closed"); } catch (Exception ex) { Trace("helpshot:error " + ex); } Close(); }));
            else if (DlgShot) BeginInvoke(new MethodInvoker(() =>
            {
                // MainShot variant: after 1.5 s it saves main.png, traces whether the local list
                // has a horizontal scrollbar and closes; the return skips the dialog sequence.
                if (MainShot)
                {
                    var t = new Timer { Interval = 1500 };
                    t.Tick += (sd, ev) =>
                    {
                        t.Stop();
                        try
                        {
                            var bmp = new Bitmap(Width, Height);
                            DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                            bmp.Save(Path.Combine(Cfg.Dir, "main.png"), System.Drawing.Imaging.ImageFormat.Png);
                            bmp.Dispose();
                            Trace(string.Format("mainshot {0}x{1} items={2} hscrollLocal={3}", Width, Height, lvLocal.Items.Count, HasHScroll(lvLocal)));
                        }
                        catch (Exception ex) { Trace("mainshot-error " + ex.Message); }
                        Close();
                    };
                    t.Start();
                    return;
                }
                try
                {
                // Uses the first saved device, or a placeholder when none is saved, and opens each
                // dialog in turn. The finally block closes the main form even after an error.
                Device first = cfg.Devices.Count > 0 ? cfg.Devices[0]
                    : new Device { Name = "测试设备", Ip = "192.168.31.171", LastShare = "F$" };
                EditDevice(first);
                if (lvDev.Items.Count > 0)
                {
                    lvDev.Items[0].Selected = true;
                    lvDev.Items[0].Focused = true;
                    lvDev.Select();
                }
                Trace("dlgtest:devselected=" + lvDev.SelectedItems.Count);
                if (lvDev.SelectedItems.Count > 0) EditProtocols();
                ShowAdvancedDialog();
                // Raised only around this one call and cleared afterwards. The check below runs
                // during OnShown, before this queued code executes, so it still sees the value set
                // from outside.
                AutoCloseTmpDialog = true;
                ShowTmpDialog();
                AutoCloseTmpDialog = false;
                }
                catch (Exception ex) { Trace("dlgtest-error " + ex.Message); }
                finally { Close(); }
            }));
            if (AutoCloseTmpDialog) BeginInvoke(new MethodInvoker(() =>
            {
                try { ShowTmpDialog(); }
                catch (Exception ex) { Trace("tmpdlg:error " + ex.Message); }
                finally { Close(); }
            }));
        }

        /// <summary>
        /// DeviceDpi is read in a method of its own, so a runtime without it (Mono) fails only
        /// that call and the trace shows "?".
        /// </summary>
        string DpiText() { try { return ReadDeviceDpi().ToString(); } catch { return "?"; } }
        int ReadDeviceDpi() { return DeviceDpi; }

        void BuildUi()
        {
            BackColor = Ui.Bg;
            ForeColor = Ui.Ink;

            // Docking order matters: top and bottom panels are added first, and the fill
            // SplitContainer is brought to the front so it is docked last and takes the remaining
            // space between them.
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 84;
            top.BackColor = Ui.Card;
            topPanel = top;
            Panel topline = new Panel();
            topline.Dock = DockStyle.Bottom;
            topline.Height = 1;
            topline.BackColor = Ui.Line;
            top.Controls.Add(topline);
            MarkBox mark = markBox = new MarkBox();
            mark.Size = new Size(34, 34);
            mark.Location = new Point(24, 25);
            top.Controls.Add(mark);
            Label title = titleLabel = new Label();
            title.Text = "局域网快传";
            title.Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold);
            title.ForeColor = Ui.Ink;
            title.BackColor = Color.Transparent;
            title.AutoSize = true;
            title.Location = new Point(70, 14);
            top.Controls.Add(title);
            Label sub = subLabel = new Label();
            sub.Text = "同一局域网里，把文件从这台电脑直接传到那台电脑    ·    SMB / FTP / WebDAV / SFTP，或接收端配对码直连";
            sub.ForeColor = Ui.Muted;
            sub.BackColor = Color.Transparent;
            sub.AutoSize = true;
            sub.Location = new Point(72, 52);
            top.Controls.Add(sub);
            tips = new ToolTip();
            tips.AutoPopDelay = 9000;
            tips.InitialDelay = 400;
            tips.ReshowDelay = 100;
            FlatButton help = btnHelp = new FlatButton();
            help.Kind = BtnKind.Secondary;
            help.Text = "使用说明";
            help.AutoSize = true;
            help.Padding = new Padding(14, 6, 14, 6);
            help.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Initial positions come from the form width; LayoutTopBar replaces them with
            // positions based on the panel width.
            help.Location = new Point(Width - 230, 26);
            help.Click += (s, e) => ShowHelp();
            top.Controls.Add(help);
            FlatButton more = btnTopMore = new FlatButton();
            more.Kind = BtnKind.Secondary;
            more.Text = "更多";
            more.ShowCaret = true;
            more.AutoSize = true;
            more.Padding = new Padding(14, 6, 12, 6);
            more.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            more.ShowCaret = true;
            more.Location = new Point(Width - 100, 26);
            tips.SetToolTip(more, "协议设置、导出诊断包、打包缓存…");
            more.Click += (s, e) =>
            {
                var m = BuildMenu(new[] { new[] { "接收文件…", "recv" }, new[] { "发送到接收端…", "send" }, new[] { "最近传输…", "recent" }, new[] { "-", "" }, new[] { "协议设置…", "proto" }, new[] { "导出诊断包", "diag" }, new[] { "打包缓存…", "tmp" }, new[] { "-", "" }, new[] { "使用说明", "help" } });
                m.Show(more, new Point(0, more.Height));
            };
            top.Controls.Add(more);
            EventHandler layoutTop = (s, e) => LayoutTopBar();
            // The buttons are AutoSize, so their widths change with text and font; relaying out on
            // their SizeChanged keeps them right-aligned.
            top.Resize += layoutTop;
            help.SizeChanged += layoutTop;
            more.SizeChanged += layoutTop;
            Controls.Add(top);

            Panel bot = new Panel();
            bot.Dock = DockStyle.Bottom;
            // Provisional height; OnShown sets it to 244 times the DPI factor.
            bot.Height = 236;
            bot.BackColor = Ui.Bg;
            bottomPanel = bot;
            BuildBottom(bot);
            Controls.Add(bot);

            SplitContainer sp = new SplitContainer();
            sp.Dock = DockStyle.Fill;
            sp.Orientation = Orientation.Vertical;
            // Provisional; OnShown recomputes it from the final width.
            sp.SplitterDistance = 560;
            sp.BackColor = Ui.Bg;
            sp.Panel1.BackColor = Ui.Bg;
            sp.Panel2.BackColor = Ui.Bg;
            sp.SplitterWidth = 10;
            Controls.Add(sp);
            sp.BringToFront();
            split = sp;

            BuildLeft(split.Panel1);
            BuildRight(split.Panel2);
        }

        /// <summary>
        /// Tray icon with a context menu. Minimising hides the window instead of leaving a taskbar
        /// button. The balloon hint appears only once ever, because TrayTipShown is saved before it
        /// is shown. A failure anywhere here leaves the app without a tray.
        /// </summary>
        void SetupTray()
        {
            try
            {
                tray = new NotifyIcon();
                tray.Icon = Icon ?? SystemIcons.Application;
                tray.Text = "局域网快传";
                var m = new ContextMenuStrip();
                m.Items.Add("显示主界面", null, (s, e) => ShowFromTray());
                m.Items.Add("接收文件…", null, (s, e) => { ShowFromTray(); ShowReceiverDialog(); });
                m.Items.Add("最近传输…", null, (s, e) => { ShowFromTray(); ShowRecentDialog(); });
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add("退出", null, (s, e) => Application.Exit());
                tray.ContextMenuStrip = m;
                tray.DoubleClick += (s, e) => ShowFromTray();
                tray.Visible = true;
                Resize += (s, e) =>
                {
                    if (WindowState == FormWindowState.Minimized && tray != null)
                    {
                        Hide();
                        if (cfg != null && !cfg.TrayTipShown)
                        {
                            cfg.TrayTipShown = true; try { cfg.Save(); } catch { }
                            try { tray.ShowBalloonTip(1200, "局域网快传", "仍在后台运行，双击托盘图标可打开。", ToolTipIcon.Info); } catch { }
                        }
                    }
                };
            }
            catch { }
        }

        /// <summary>
        /// Reverses the minimise-to-tray: shows the form if hidden, restores it from Minimized and
        /// forces it to the foreground.
        /// </summary>
        void ShowFromTray()
        {
            try
            {
                ShowInTaskbar = true;
                if (!Visible) Show();
                WindowState = FormWindowState.Normal;
                Activate();
                BringToFront();
                Ui.ForceForeground(this);
            }
            catch { }
        }

        protected override void WndProc(ref Message m)
        {
            // An id of 0 means no activation message is set, so every message goes through; a
            // matching message restores the window and is not passed to default processing.
            if (Program.ActivateMessage != 0 && m.Msg == Program.ActivateMessage)
            {
                ShowFromTray();
                return;
            }
            base.WndProc(ref m);
        }

        void LayoutTopBar()
        {
            if (topPanel == null || btnTopMore == null || btnHelp == null) return;
            // Help sits 10 px left of More, which is 20 px from the right edge. Both are centred
            // on the midpoint between the title's top and the subtitle's bottom, but never above y
            // = 6. For example, title top 20 and subtitle bottom 64 give a middle of 42, so a 30
            // px button goes at 27.
            btnTopMore.Left = topPanel.Width - btnTopMore.Width - 20;
            btnHelp.Left = btnTopMore.Left - btnHelp.Width - 10;
            int middle = titleLabel != null && subLabel != null ? (titleLabel.Top + subLabel.Bottom) / 2 : topPanel.Height / 2;
            btnTopMore.Top = Math.Max(6, middle - btnTopMore.Height / 2);
            btnHelp.Top = Math.Max(6, middle - btnHelp.Height / 2);
        }

    }
}
