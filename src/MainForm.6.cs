/*
 * Gathers helper routines of the main window that sit outside the transfer flow. These are a
 * diagnostics zip built from log files, a redacted config and an environment report; a viewer and
 * cleaner for the packing cache folder under Cfg.Dir, with its summary button; the help window; a
 * text log trimmed to its newest lines; and tray, drag-drop and closing handlers. Work from other
 * threads reaches controls through SafeUi or a UiInvoker delegate, which drop the action once the
 * form is disposed and swallow its exceptions. The cache dialog and UpdateTmpButton read the same
 * tmp folder, so the button is refreshed after every cleanup and when the dialog closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LanTransfer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Writes a timestamped zip to the desktop holding whichever of the five known log files
        /// exist in Cfg.Dir, the redacted config when SanitizedConfig yields text, and the
        /// environment report. Any failure, including one partway through writing, ends in an error
        /// box.
        /// </summary>
        void ExportDiagnostics()
        {
            try
            {
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string zip = System.IO.Path.Combine(desk, "局域网快传诊断_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
                string[] logs = new string[] { "history.jsonl", "bench.jsonl", "trace.log", "selftest.log", "benchtest.log" };
                // The nested using order disposes the archive before the file stream, so the
                // archive's central directory is written while the file is still open; leaveOpen
                // true keeps the archive from closing the stream itself.
                using (System.IO.FileStream fs = System.IO.File.Create(zip))
                using (System.IO.Compression.ZipArchive ar = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create, true))
                {
                    foreach (string name in logs)
                    {
                        string path = System.IO.Path.Combine(Cfg.Dir, name);
                        // Missing logs are skipped silently, so a bundle can hold only the config
                        // and environment entries.
                        if (System.IO.File.Exists(path))
                        {
                            System.IO.Compression.ZipArchiveEntry entry = ar.CreateEntry(name, System.IO.Compression.CompressionLevel.Fastest);
                            using (System.IO.Stream s = entry.Open()) using (System.IO.FileStream src = System.IO.File.OpenRead(path)) src.CopyTo(s);
                        }
                    }
                    string cfgInfo = SanitizedConfig();
                    // An empty string is SanitizedConfig's failure signal, so an unreadable or
                    // unparsable config leaves this entry out rather than aborting the export.
                    if (cfgInfo != "")
                    {
                        System.IO.Compression.ZipArchiveEntry e2 = ar.CreateEntry("config_redacted.json", System.IO.Compression.CompressionLevel.Fastest);
                        using (System.IO.Stream s = e2.Open()) { byte[] b = Encoding.UTF8.GetBytes(cfgInfo); s.Write(b, 0, b.Length); }
                    }
                    System.IO.Compression.ZipArchiveEntry e3 = ar.CreateEntry("环境.txt", System.IO.Compression.CompressionLevel.Fastest);
                    using (System.IO.Stream s = e3.Open()) { byte[] b = Encoding.UTF8.GetBytes(BuildEnvReport()); s.Write(b, 0, b.Length); }
                }
                MessageBox.Show("诊断包已生成：\n" + zip, "诊断导出", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + NetError.Friendly(ex), "诊断导出", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Counts only the top-level files of the tmp folder, skipping any whose length cannot be
        /// read, for example one deleted between listing and measuring. Count and size go on the
        /// button, so 3 files totalling 1536 bytes show "3 个 · 1.50KB"; any other failure leaves
        /// the button unchanged.
        /// </summary>
        void UpdateTmpButton()
        {
            try
            {
                // Can be called before the button exists, in which case it does nothing.
                if (btnTmp == null)
                    return;
                string dir = System.IO.Path.Combine(Cfg.Dir, "tmp");
                long size = 0;
                int n = 0;
                if (System.IO.Directory.Exists(dir))
                    foreach (string f in System.IO.Directory.GetFiles(dir))
                    {
                        try { size += new System.IO.FileInfo(f).Length; n++; }
                        catch { }
                    }
                btnTmp.Text = n == 0 ? "打包缓存：空" : string.Format("打包缓存 {0} 个 · {1}", n, Human(size).Replace(" ", ""));
                btnTmp.ForeColor = n == 0 ? System.Drawing.Color.Gray : System.Drawing.Color.Black;
                btnTmp.Enabled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds and shows a modal list of the tmp folder's files with open-folder and delete-all
        /// buttons. The refresh action fills the list and the header, and it runs again after
        /// deletion. AutoConfirmTmpDelete deletes without prompts, and AutoCloseTmpDialog closes
        /// the dialog after six seconds with a screenshot. The main window's button is updated once
        /// the dialog returns.
        /// </summary>
        void ShowTmpDialog()
        {
            string dir = System.IO.Path.Combine(Cfg.Dir, "tmp");
            Form f = new Form();
            f.BackColor = Ui.Card;
            f.Text = "打包临时文件";
            f.StartPosition = FormStartPosition.Manual;
            f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.ClientSize = new Size(640, 432);
            f.MinimumSize = new Size(520, 340);
            f.Font = this.Font;
            Label head = new Label();
            head.SetBounds(12, 10, 616, 58);
            head.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            f.Controls.Add(head);
            ListView lv = new ListView();
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.HideSelection = false;
            lv.MultiSelect = true;
            lv.SetBounds(12, 72, 616, 288);
            lv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lv.Columns.Add("文件", 340, HorizontalAlignment.Left);
            lv.Columns.Add("大小", 100, HorizontalAlignment.Right);
            lv.Columns.Add("生成时间", 150, HorizontalAlignment.Left);
            Ui.StyleList(lv);
            f.Controls.Add(lv);
            FlatButton open = new FlatButton();
            open.Text = "打开目录";
            open.AutoSize = true;
            open.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            open.Padding = new Padding(10, 4, 10, 4);
            open.Location = new Point(12, 372);
            open.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            FlatButton del = new FlatButton();
            del.Text = "全部删除";
            del.Kind = BtnKind.Danger;
            del.AutoSize = true;
            del.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            del.Padding = new Padding(10, 4, 10, 4);
            del.Location = new Point(open.Right + 8, 372);
            del.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            FlatButton close = new FlatButton();
            close.Text = "关闭";
            close.AutoSize = true;
            close.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            close.Padding = new Padding(10, 4, 10, 4);
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            close.DialogResult = DialogResult.Cancel;
            f.Controls.Add(open);
            f.Controls.Add(del);
            f.Controls.Add(close);
            f.CancelButton = close;
            // Placement waits for Shown so the real, scaled window size is known: the window is
            // centred in the working area of the main window's screen, then pushed back inside
            // each edge. The close button is placed here too, once its auto-sized width is final,
            // right-aligned 12 pixels in and vertically centred on the delete button.
            f.Shown += (s, a) =>
            {
                try
                {
                    Rectangle wa = Screen.FromControl(this).WorkingArea;
                    int tx = wa.Left + (wa.Width - f.Width) / 2, ty = wa.Top + (wa.Height - f.Height) / 2;
                    if (tx < wa.Left) tx = wa.Left;
                    if (ty < wa.Top) ty = wa.Top;
                    if (tx + f.Width > wa.Right) tx = wa.Right - f.Width;
                    if (ty + f.Height > wa.Bottom) ty = wa.Bottom - f.Height;
                    f.Location = new Point(tx, ty);
                    close.Location = new Point(f.ClientSize.Width - close.Width - 12, del.Top + (del.Height - close.Height) / 2);
                    Trace(string.Format("tmpdlg:place wa={0} size={1}x{2} -> {3}", wa, f.Width, f.Height, f.Location));
                }
                catch (Exception ex) { Trace("tmpdlg:place-error " + ex.Message); }
            };
            // Each item's Tag keeps the full path that the delete handler later removes.
            // Subfolders are counted only for the header note and are never listed or deleted. A
            // missing folder is created so the header shows an empty cache; an error partway
            // leaves the items already added.
            Action refresh = () =>
            {
                lv.BeginUpdate();
                lv.Items.Clear();
                long tot = 0;
                int n = 0, subs = 0;
                try
                {
                    if (!System.IO.Directory.Exists(dir))
                        System.IO.Directory.CreateDirectory(dir);
                    foreach (string p in System.IO.Directory.GetFiles(dir))
                    {
                        System.IO.FileInfo fi = new System.IO.FileInfo(p);
                        ListViewItem it = new ListViewItem(fi.Name);
                        it.SubItems.Add(Human(fi.Length));
                        it.SubItems.Add(fi.LastWriteTime.ToString("MM-dd HH:mm"));
                        it.Tag = p;
                        lv.Items.Add(it);
                        tot += fi.Length;
                        n++;
                    }
                    try
                    {
                        subs = System.IO.Directory.GetDirectories(dir).Length;
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
                lv.EndUpdate();
                head.Text = string.Format("位置：{0}\r\n共 {1} 个文件，合计 {2}。打包/自检产生的中间文件，传完即可删除；不影响已传出的文件。{3}", dir, n, Human(tot), subs > 0 ? "（另有 " + subs + " 个子目录未计入）" : "");
                // Delete is offered only when at least one file was listed, while opening the
                // folder stays available.
                del.Enabled = n > 0;
                open.Enabled = true;
            };
            open.Click += (s, a) =>
            {
                try
                {
                    if (!System.IO.Directory.Exists(dir))
                        System.IO.Directory.CreateDirectory(dir);
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "打开目录失败：" + ex.Message, "打包临时文件");
                }
            };
            // Sizes are read again from disk before asking, so a file that vanished adds nothing
            // to the total. With AutoConfirmTmpDelete set, both the question and the result box
            // are skipped.
            del.Click += (s, a) =>
            {
                if (lv.Items.Count == 0)
                    return;
                long total = 0;
                foreach (ListViewItem it in lv.Items)
                    try
                    {
                        total += new System.IO.FileInfo((string)it.Tag).Length;
                    }
                    catch
                    {
                    }
                string ask = string.Format("将删除 tmp 目录下全部 {0} 个文件，合计 {1}。\r\n删除后不可恢复，需要时重新打包即可。\r\n\r\n确定删除？", lv.Items.Count, Human(total));
                if (!AutoConfirmTmpDelete && MessageBox.Show(this, ask, "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
                int okc = 0, bad = 0;
                // Each file is deleted on its own, so a locked file only raises the failure count
                // and does not stop the rest.
                foreach (ListViewItem it in lv.Items)
                    try
                    {
                        System.IO.File.Delete((string)it.Tag);
                        okc++;
                    }
                    catch
                    {
                        bad++;
                    }
                Trace(string.Format("手动清理打包临时文件：成功 {0} 个，失败 {1} 个，合计 {2}", okc, bad, Human(total)));
                refresh();
                UpdateTmpButton();
                if (AutoConfirmTmpDelete)
                    return;
                if (bad > 0)
                    MessageBox.Show(this, string.Format("已删除 {0} 个（{1}），{2} 个正被占用或无法删除，可稍后再试。", okc, Human(total), bad), "清理结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show(this, string.Format("已删除 {0} 个文件，释放 {1}。", okc, Human(total)), "清理结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            refresh();
            // The click is posted rather than run directly, so it executes inside the modal loop
            // that ShowDialog starts, after the dialog is up.
            if (AutoConfirmTmpDelete)
                BeginInvoke((MethodInvoker)(() =>
                {
                    try
                    {
                        del.PerformClick();
                    }
                    catch (Exception ex)
                    {
                        Trace("tmpdlg:del-error " + ex.Message);
                    }
                }));
            if (AutoCloseTmpDialog)
            {
                // After six seconds the timer records the dialog state to the trace, saves a
                // picture of the window as tmpdlg.png in Cfg.Dir and closes the dialog. It stops
                // itself first so it fires once.
                Timer tm = new Timer();
                tm.Interval = 6000;
                tm.Tick += (s, a) =>
                {
                    tm.Stop();
                    Trace("tmpdlg:shown-ok items=" + lv.Items.Count + " head=" + (head.Text.Length > 0) + " loc=" + f.Location + " size=" + f.Width + "x" + f.Height);
                    try
                    {
                        Bitmap bmp = new Bitmap(f.Width, f.Height);
                        f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                        bmp.Save(System.IO.Path.Combine(Cfg.Dir, "tmpdlg.png"), System.Drawing.Imaging.ImageFormat.Png);
                        bmp.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Trace("tmpdlg:shot-error " + ex.Message);
                    }
                    f.Close();
                };
                tm.Start();
            }
            // When the dialog is scaled up by more than about 1%, every column width is multiplied
            // by the same factor so the columns keep their proportions.
            float scaleF = DlgScale(f);
            if (scaleF > 1.01f)
                foreach (ColumnHeader ch in lv.Columns)
                    ch.Width = (int)(ch.Width * scaleF);
            {
                try
                {
                    // The last column takes the width left by the others minus 2 pixels, but only
                    // when more than 80 remain. For example, a client width of 616 with columns of
                    // 340 and 100 leaves 176, so the time column becomes 174.
                    int sum = lv.ClientSize.Width;
                    for (int q = 0; q < lv.Columns.Count - 1; q++)
                        sum -= lv.Columns[q].Width;
                    int leftover = sum - 2;
                    if (leftover > 80)
                        lv.Columns[lv.Columns.Count - 1].Width = leftover;
                }
                catch
                {
                }
                f.ShowDialog(this);
            }
            UpdateTmpButton();
        }

        /// <summary>
        /// Returns the config as JSON with each device entry's password replaced by "***", adding a
        /// Pwd field when no matching key is found. JavaScriptSerializer turns JSON arrays into
        /// ArrayList and objects into Dictionary&lt;string, object&gt;, which is why those two
        /// types are tested. Any read or parse error yields an empty string.
        /// </summary>
        string SanitizedConfig()
        {
            try
            {
                string json = System.IO.File.ReadAllText(Cfg.PathFile, Encoding.UTF8);
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                Dictionary<string, object> obj = serializer.Deserialize<Dictionary<string, object>>(json);
                if (obj != null)
                {
                    object arr = ConfigValue(obj, "devices");
                    if (arr is ArrayList)
                        foreach (object di in (ArrayList)arr)
                        {
                            Dictionary<string, object> dt = di as Dictionary<string, object>;
                            if (dt != null)
                            {
                                string pk = ConfigKey(dt, "pwd");
                                if (pk != null)
                                    dt[pk] = "***";
                                else
                                    dt["Pwd"] = "***";
                            }
                        }
                }
                return serializer.Serialize(obj);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Finds the key that matches while ignoring case and underscores, so "pwd" matches "Pwd",
        /// "PWD" or "p_w_d". The first match in the dictionary's enumeration order wins; null means
        /// no match, and a null dictionary also gives null.
        /// </summary>
        static string ConfigKey(Dictionary<string, object> d, string key)
        {
            if (d == null)
                return null;
            string wanted = key.Replace("_", "").ToLowerInvariant();
            foreach (string k in d.Keys)
                if (k.Replace("_", "").ToLowerInvariant() == wanted)
                    return k;
            return null;
        }

        /// <summary>
        /// Goes through ConfigKey, so a missing key gives null rather than an exception.
        /// </summary>
        static object ConfigValue(Dictionary<string, object> d, string key)
        {
            string k = ConfigKey(d, key);
            return k == null ? null : d[k];
        }

        /// <summary>
        /// Produces a plain-text report of the export time, the local IPv4 address and mask from
        /// NetUtil.LocalIpv4, the OS version string and a fixed version line.
        /// </summary>
        string BuildEnvReport()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("导出时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            string maskx;
            string ipx = NetUtil.LocalIpv4(out maskx);
            sb.AppendLine("本机 IP：" + ipx + "  掩码：" + maskx);
            sb.AppendLine("系统：" + Environment.OSVersion.VersionString);
            sb.AppendLine("程序版本：v2.0.3");
            return sb.ToString();
        }

        /// <summary>
        /// Reads the Win32 window style (GWL_STYLE, index -16) of the list's handle and tests the
        /// WS_HSCROLL bit 0x100000 to see whether a horizontal scrollbar is shown. Any error counts
        /// as no scrollbar.
        /// </summary>
        static bool HasHScroll(ListView lv)
        {
            try
            {
                return (GetWindowLong(lv.Handle, -16) & 0x100000) != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The columnsScaled flag makes this run once per form, and it also sets Ui.ScaleF. Each
        /// column's width is stored in its Tag only while the Tag is empty, so the first recorded
        /// width survives repeated calls. Each list is then fitted now and again on every resize;
        /// null entries in the array are skipped.
        /// </summary>
        void ScaleColumns(ListView[] views, float f)
        {
            if (columnsScaled)
                return;
            columnsScaled = true;
            Ui.ScaleF = f;
            foreach (ListView lv in views)
            {
                if (lv == null)
                    continue;
                // The resize handler captures this copy so it refits the list it was attached to.
                ListView cap = lv;
                for (int i = 0; i < lv.Columns.Count; i++)
                    if (lv.Columns[i].Tag == null)
                        lv.Columns[i].Tag = lv.Columns[i].Width;
                Ui.ApplyRowHeight(lv, f);
                lv.Resize += (s, e) => Ui.FitColumns(cap);
                Ui.FitColumns(lv);
            }
        }

        /// <summary>
        /// Callable from any thread. Null text or a missing or disposed log box is ignored, and
        /// calls from other threads are queued to the UI thread through SafeUi. Exceptions are
        /// swallowed so logging never interrupts the caller.
        /// </summary>
        void AppendLog(string s)
        {
            try
            {
                if (s == null || txtLog == null || txtLog.IsDisposed)
                    return;
                if (txtLog.InvokeRequired)
                {
                    SafeUi(() => AppendLogCore(s));
                    return;
                }
                AppendLogCore(s);
            }
            catch
            {
            }
        }

        void AppendLogCore(string s)
        {
            if (txtLog == null || txtLog.IsDisposed)
                return;
            // Keeps the log bounded: once it passes 1500 lines, only the newest 900 are kept. With
            // 1501 lines, for example, the copy starts at index 601.
            if (txtLog.Lines.Length > 1500)
            {
                string[] keep = new string[900];
                Array.Copy(txtLog.Lines, txtLog.Lines.Length - 900, keep, 0, 900);
                txtLog.Lines = keep;
            }
            // Line breaks inside a message become spaces, so each message fills exactly one line
            // and the line count above stays a count of messages.
            txtLog.AppendText(s.Replace("\r", "").Replace("\n", " ") + "\r\n");
        }

        /// <summary>
        /// Runs the action directly on the UI thread, or posts it with BeginInvoke from other
        /// threads without waiting for it. A disposed form drops it, and errors in posting or
        /// running are swallowed.
        /// </summary>
        void SafeUi(Action a)
        {
            if (IsDisposed)
                return;
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            a();
                        }
                        catch
                        {
                        }
                    }));
                }
                else
                    a();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same dispatch as SafeUi but is bound to a given form and returned as a
        /// delegate, so it can be handed to code with no reference to this window. The disposed
        /// check happens at each call.
        /// </summary>
        static Action<Action> UiInvoker(Form f)
        {
            return (a) =>
            {
                try
                {
                    if (f.IsDisposed)
                        return;
                    if (f.InvokeRequired)
                        f.BeginInvoke((Action)(() =>
                        {
                            try
                            {
                                a();
                            }
                            catch
                            {
                            }
                        }));
                    else
                        a();
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// Shows the help text from the guide file next to the executable, falling back to
        /// HelpFallback when the file is missing or unreadable. The notepad button appears only
        /// when the read succeeded, since fileExists is set after it.
        /// </summary>
        void ShowHelp()
        {
            string doc = System.IO.Path.Combine(Application.StartupPath, "使用说明.txt");
            string text = HelpFallback;
            bool fileExists = false;
            try
            {
                if (System.IO.File.Exists(doc))
                {
                    text = System.IO.File.ReadAllText(doc, Encoding.UTF8);
                    fileExists = true;
                    // Text before the marker heading is dropped; when the marker is absent or at
                    // position 0, the text stays whole.
                    int cut = text.IndexOf("【一句话】");
                    if (cut > 0)
                        text = text.Substring(cut);
                }
            }
            catch
            {
            }
            Form f = new Form();
            f.Text = "局域网快传 · 使用说明";
            f.Icon = Icon;
            f.StartPosition = FormStartPosition.CenterParent;
            f.BackColor = Ui.Card;
            f.Font = this.Font;
            f.ClientSize = new Size(760, 640);
            f.MinimumSize = new Size(560, 420);
            f.MaximizeBox = true;
            f.MinimizeBox = false;
            Label head = new Label();
            head.Text = "局域网快传 · 使用说明";
            head.Font = Ui.FTitle();
            head.ForeColor = Ui.Ink;
            head.SetBounds(20, 16, 720, 28);
            head.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            f.Controls.Add(head);
            Label sub = new Label();
            sub.Text = "v2.0.3 · 先看「两种传法」，再按场景查下面的步骤";
            sub.ForeColor = Ui.Muted;
            sub.SetBounds(20, 46, 720, 20);
            sub.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            f.Controls.Add(sub);
            TextBox box = new TextBox();
            box.Multiline = true;
            box.ReadOnly = true;
            box.BorderStyle = BorderStyle.None;
            box.BackColor = Ui.Card;
            box.ForeColor = Ui.Ink;
            box.Font = new Font("Microsoft YaHei UI", 9.5f);
            box.WordWrap = true;
            box.ScrollBars = ScrollBars.Vertical;
            // Normalizes line endings in two steps so both bare \n and \r\n end up as \r\n, which
            // a multiline TextBox needs to break lines. Converting \n directly would turn an
            // existing \r\n into \r\r\n.
            box.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            box.SetBounds(20, 76, 720, 490);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            f.Controls.Add(box);
            if (fileExists)
            {
                FlatButton view = new FlatButton();
                view.Text = "用记事本打开";
                view.Kind = BtnKind.Secondary;
                view.SetBounds(20, 586, 120, 34);
                view.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                view.Click += (s, a) =>
                {
                    try
                    {
                        System.Diagnostics.Process.Start("notepad.exe", "\"" + doc + "\"");
                    }
                    catch
                    {
                    }
                };
                f.Controls.Add(view);
            }
            FlatButton close = new FlatButton();
            close.Text = "关闭";
            close.Kind = BtnKind.Primary;
            close.SetBounds(640, 586, 100, 34);
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            close.Click += (s, a) => f.Close();
            f.Controls.Add(close);
            f.AcceptButton = close;
            // Scaling can enlarge the window past the screen, so width and height are then capped
            // at the working area minus 24 pixels.
            DlgScale(f);
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            if (f.Width > wa.Width - 24)
                f.Width = wa.Width - 24;
            if (f.Height > wa.Height - 24)
                f.Height = wa.Height - 24;
            if (DlgShot)
                ShotDialog(f, "dlg_help");
            f.ShowDialog(this);
        }

        /// <summary>
        /// While a transfer runs, the user must confirm; any answer other than Yes cancels the
        /// close and the transfer continues, while Yes stops the engine first. The tray icon and
        /// discovery are then released and cleared, with errors ignored so closing proceeds.
        /// </summary>
        void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (transferring)
            {
                var r = MessageBox.Show("传输仍在进行，确定退出？\n（已完成的文件会保留，下次可续传）", "正在传输", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                if (engine != null)
                    engine.Stop();
            }
            try
            {
                if (tray != null)
                {
                    // Hiding the icon before disposing it removes it from the notification area at
                    // once.
                    tray.Visible = false;
                    tray.Dispose();
                    tray = null;
                }
                if (discovery != null)
                {
                    discovery.Dispose();
                    discovery = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Modal single-line input box. It returns the trimmed text on OK and null when cancelled
        /// or closed any other way, so callers can tell a cancel from an empty entry.
        /// </summary>
        static string Prompt(string caption, string label, string def)
        {
            Form f = new Form();
            f.BackColor = Ui.Card;
            f.Text = caption;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(360, 120);
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            Label l = new Label();
            l.Text = label;
            l.SetBounds(14, 16, 320, 20);
            f.Controls.Add(l);
            TextBox t = new TextBox();
            t.SetBounds(14, 40, 330, 24);
            t.Text = def;
            f.Controls.Add(t);
            FlatButton ok = new FlatButton();
            ok.Text = "确定";
            ok.Kind = BtnKind.Primary;
            ok.SetBounds(176, 78, 76, 28);
            f.Controls.Add(ok);
            FlatButton c = new FlatButton();
            c.Text = "取消";
            c.SetBounds(262, 78, 76, 28);
            f.Controls.Add(c);
            string val = null;
            ok.Click += (s, a) =>
            {
                val = t.Text.Trim();
                f.Close();
            };
            c.Click += (s, a) => f.Close();
            f.ShowDialog();
            return val;
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or TB is reached; bytes are shown whole
        /// and larger units with two decimals. For example, 500 gives "500 B" and 1536 gives "1.50
        /// KB"; sizes beyond TB stay in TB.
        /// </summary>
        public static string Human(long n)
        {
            double v = n;
            string[] u = new string[] { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            while (v >= 1024 && i < 4)
            {
                v /= 1024;
                i++;
            }
            return i == 0 ? (long)v + " " + u[i] : string.Format("{0:0.00} {1}", v, u[i]);
        }

        /// <summary>
        /// Formats seconds as "mm:ss", or as h:mm:ss once an hour is reached: 125 gives "02:05" and
        /// 3725 gives "1:02:05". Zero, negative values or more than 2592000 seconds (30 days) show
        /// "--:--", and fractions are truncated.
        /// </summary>
        public static string Hms(double sec)
        {
            if (sec <= 0 || sec > 2592000)
                return "--:--";
            int s = (int)sec;
            int h = s / 3600;
            int m = (s % 3600) / 60;
            int ss = s % 60;
            return h > 0 ? string.Format("{0}:{1:00}:{2:00}", h, m, ss) : string.Format("{0:00}:{1:00}", m, ss);
        }

        /// <summary>
        /// Passes a config save error to the log on the UI thread; AppendLog would also marshal on
        /// its own.
        /// </summary>
        void OnConfigSaveFailed(string msg)
        {
            try
            {
                SafeUi(() => AppendLog("配置保存失败：" + msg));
            }
            catch
            {
            }
        }

        /// <summary>
        /// 0 means no receiving server is running.
        /// </summary>
        int ReceiverPort()
        {
            return receiverServer == null ? 0 : receiverServer.Port;
        }

        /// <summary>
        /// Only file drops are accepted, shown as a copy; anything else is refused.
        /// </summary>
        static void OnDragEnterFiles(object s, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
            else
                e.Effect = DragDropEffects.None;
        }

        void OnDragDropFiles(object s, DragEventArgs e)
        {
            // The as cast gives null when the drop data is not a string array, and that null is
            // passed on unchanged.
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            HandleDroppedPaths(paths);
        }

        void OnTrayOpen(object param0, EventArgs param1)
        {
            ShowFromTray();
        }

        void OnTrayReceive(object param0, EventArgs param1)
        {
            ShowFromTray();
            ShowReceiverDialog();
        }

        void OnTrayRecent(object param0, EventArgs param1)
        {
            ShowFromTray();
            ShowRecentDialog();
        }

        /// <summary>
        /// Application.Exit raises FormClosing on open forms, so a closing handler such as the
        /// transfer confirmation can still cancel the exit.
        /// </summary>
        static void OnTrayExit(object param0, EventArgs param1)
        {
            Application.Exit();
        }

        void OnTrayDoubleClick(object param0, EventArgs param1)
        {
            ShowFromTray();
        }

        void OnResizeToTray(object param0, EventArgs param1)
        {
            // The window is hidden into the tray only when a tray icon exists; otherwise it stays
            // an ordinary minimized window.
            if (WindowState == FormWindowState.Minimized && tray != null)
            {
                Hide();
                // The hint balloon appears once: the flag is set and saved before the balloon
                // shows, so it does not return after a restart, and a failing balloon is ignored.
                if (cfg != null && !cfg.TrayTipShown)
                {
                    cfg.TrayTipShown = true;
                    cfg.Save();
                    try
                    {
                        tray.ShowBalloonTip(1200, "局域网快传", "仍在后台运行，双击托盘图标可打开。", ToolTipIcon.Info);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
