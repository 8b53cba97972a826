/*
 * Handles everything around a transfer run on the main form: live progress display, the end-of-run
 * wrap-up with its message boxes, exporting failures and appending one history record per run. It
 * also builds four modal flows in code. The receiver dialog runs a pairing-code server. The send
 * dialog walks the selection into parallel lists and sends them on a background thread. The recent
 * dialog reloads a past selection from the history file. Packing to zip or tar can be followed by
 * a transfer. Worker threads report back through UI invokers, and they share the transferring,
 * paused and packing flags, the static FlowControl limits, cfg, remotePath and selectedItems. Each
 * line WriteHistory appends to history.jsonl is what ShowRecentDialog later reads back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Renci.SshNet;
using System.Web.Script.Serialization;

namespace LanTransfer
{
    public partial class MainForm : Form
    {
        // ---- 传输(显示进度/速度)统一回调上来 ----
        void ShowProgress(ProgressInfo pi)
        {
            double v = pi.Percent;
            // Approximate progress is capped only while a run is still active, e.g. 99.6 shows as
            // 99 until the real finish arrives.
            if (transferring && pi.Approx && v > 99) v = 99;     // 近似进度不蒙到100%
            pb.Value = (int)Math.Round(v);
            pb.Maximum = 100;
            // The taskbar mirrors the bar, using the paused state when the user has paused so the
            // button shows the halted look.
            if (paused) TaskbarProgress.Paused(Handle, (int)Math.Round(v));
            else TaskbarProgress.Set(Handle, (int)Math.Round(v));
            lblPct.Text = v.ToString("0.0") + "%";
            lblSpeed.Text = "速度：" + Human((long)pi.Speed) + "/s";
            // A zero or negative ETA means unknown and shows the placeholder instead of a time.
            lblEta.Text = "剩余：" + (pi.Eta > 0 ? Hms(pi.Eta) : "--:--");
            lblFiles.Text = string.Format("文件：{0} / {1}", pi.DoneFiles, pi.TotalFiles);
            if (transferring && !string.IsNullOrEmpty(pi.CurrentName)) {
                // The per-file suffix uses the raw pi.Percent, not the capped v, and is shown only
                // when the info marks the file as being written.
                string writing = pi.Writing ? "  " + pi.Percent.ToString("0") + "%" : "";
                lblStatus.Text = "传输中… " + pi.CurrentName + writing;
            }
            // In UI-test mode every progress tick is also traced so a test run can be followed
            // from the trace output.
            if (uiTest) Trace(string.Format("pct {0:0.0}% {1}", v, pi.CurrentName));
        }

        /// <summary>
        /// Called once a run ends; it must put every control and flag back to idle before any
        /// message box opens, so the user can start again (resume) right away.
        /// </summary>
        void FinishTransfer(TransferResult res, DateTime t0)
        {
            transferring = false;
            btnStart.Enabled = true;
            btnStop.Enabled = false;
            btnPause.Enabled = false;
            btnPause.Text = "暂停";
            paused = false;
            // Clears the global pause as well, so a run that ended while paused does not leave the
            // next run's streams blocked.
            FlowControl.Paused = false;
            btnPackOnly.Enabled = true;
            // The taskbar shows an error only for a real failure; a user stop or success just
            // clears it.
            if (!res.Ok && !res.Stopped) TaskbarProgress.Error(Handle);
            else TaskbarProgress.Clear(Handle);
            // Prefers the elapsed time the transfer measured itself and falls back to wall clock
            // since t0; e.g. 1,000,000 bytes over 4 s gives an average of 250,000 bytes/s.
            double seconds = res.Elapsed > 0 ? res.Elapsed : (DateTime.Now - t0).TotalSeconds;
            long avg = seconds > 0 ? (long)(res.Bytes / seconds) : 0;
            lblStatus.Text = res.Stopped ? "已停止（可再次开始续传）" : (res.Ok ? "完成" : "完成（有失败项）");
            lblSpeed.Text = "平均：" + Human(avg) + "/s";
            AppendLog(string.Format("=== 结束：{0}，用时 {1}，平均 {2}/s ===", lblStatus.Text, Hms(seconds), Human(avg)));
            // History is written on every ending, including stopped and failed runs, before any
            // dialog can block.
            WriteHistory(res, seconds, avg);
            // UI-test mode dumps the last 40 log lines to the trace, then closes the form
            // asynchronously and skips all message boxes below.
            if (uiTest) {
                Trace(string.Format("uitest:done ok={0} stopped={1} bytes={2} files={3} elapsed={4:0.0}",
                    res.Ok, res.Stopped, res.Bytes, res.Files, seconds));
                try {
                    string[] ls = txtLog.Text.Split('\n');
                    int from = Math.Max(0, ls.Length - 40);
                    for (int i = from; i < ls.Length; i++) Trace("LOG " + ls[i].TrimEnd('\r'));
                } catch {}
                // BeginInvoke defers Close until this handler has returned instead of closing the
                // form from inside it.
                BeginInvoke(new Action(Close));
                return;
            }
            // A stopped run only reminds the user that finished files stay and pressing start
            // again continues.
            if (res.Stopped) {
                MessageBox.Show("已停止。\n已完成的文件会保留，再次点击“开始传输”继续。", "已停止");
                return;
            }
            if (res.Ok) {
                MessageBox.Show(string.Format("传输完成\n用时 {0}，平均 {1}/s", Hms(seconds), Human(avg)),
                    "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Not ok with a non-empty failure list offers an export; not ok with an empty list can
            // only point to the log.
            if (res.Failed.Count > 0) {
                if (MessageBox.Show("传输结束，有 " + res.Failed.Count + " 个失败项。\n是否导出一份失败清单？",
                        "有失败项", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    ExportFailures(res);
            } else {
                MessageBox.Show("传输结束，但存在失败项，请查看日志。", "有失败项",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Asks for a file name first; cancelling the save dialog exits without writing anything.
        /// </summary>
        void ExportFailures(TransferResult res)
        {
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Title = "导出失败清单";
                dlg.Filter = "文本文件|*.txt";
                dlg.FileName = "LanExpress-失败清单-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt";
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("局域网快传 · 失败清单");
                    sb.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    // The target is taken from the current remotePath at export time, not from the
                    // result.
                    sb.AppendLine("目标：" + (remotePath ?? ""));
                    sb.AppendLine("失败项：" + res.Failed.Count);
                    sb.AppendLine();
                    // One failed entry per line after a short header, written as UTF-8 text.
                    foreach (string f in res.Failed) sb.AppendLine(f);
                    File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                    MessageBox.Show("已导出：\n" + dlg.FileName, "失败清单", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception e) {
                    MessageBox.Show("导出失败：" + e.Message, "失败清单");
                }
            }
        }

        // ---- 传输记录：每次一行追加到 history.jsonl ----
        void WriteHistory(TransferResult res, double elapsed, long speed)
        {
            // The whole record step is wrapped in a catch-all so a history problem never disturbs
            // the end of a run.
            try {
                // The device matching the current remote gets its LastUsed stamp refreshed and is
                // written back through cfg.Upsert.
                Device dev = DeviceForRemote();
                if (dev != null) {
                    dev.LastUsed = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    cfg.Upsert(dev);
                }
                // The keys time, ok, stopped, files, bytes, target, items and device are the ones
                // ShowRecentDialog reads back, so renaming them breaks reloading.
                Dictionary<string, object> rec = new Dictionary<string, object>();
                rec["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                rec["ok"] = res.Ok;
                rec["stopped"] = res.Stopped;
                rec["elapsed"] = Math.Round(elapsed, 1);
                rec["bytes"] = res.Bytes;
                rec["files"] = res.Files;
                rec["speed"] = speed;
                rec["threads"] = cbThreads.SelectedItem == null ? "" : cbThreads.SelectedItem.ToString();
                rec["target"] = remotePath ?? "";
                rec["device"] = dev == null ? "" : dev.Ip;
                // The selection is copied as it stands now, which is what the recent dialog offers
                // to reload.
                rec["items"] = new List<string>(selectedItems);
                // JavaScriptSerializer emits the record as one line of JSON, so each run appends
                // exactly one CRLF-terminated line.
                string line = new JavaScriptSerializer().Serialize(rec);
                File.AppendAllText(Path.Combine(Cfg.Dir, "history.jsonl"), line + "\r\n", Encoding.UTF8);
            } catch {}
        }

        // ---- 接收文件：本机开启接收服务，显示配对码 ----
        void ShowReceiverDialog()
        {
            Trace("recv:dialog-enter");
            // An empty configured receive folder falls back to a folder on the desktop.
            string dir = string.IsNullOrEmpty(cfg.ReceiveDir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "LanExpress 接收")
                : cfg.ReceiveDir;
            Form f = new Form();
            f.Text = "接收文件";
            f.Icon = Icon;
            f.StartPosition = FormStartPosition.CenterParent;
            f.BackColor = Ui.Card;
            f.Font = Font;
            f.ClientSize = new Size(620, 520);
            f.MinimizeBox = false;

            Label hint = new Label();
            hint.Text = "在另一台电脑打开“局域网快传 → 发送到接收端”，输入下面的配对码。";
            hint.SetBounds(20, 16, 580, 22);
            f.Controls.Add(hint);
            Label codeLbl = new Label();
            codeLbl.Text = "······";
            codeLbl.Font = new Font("Consolas", 26f, FontStyle.Bold);
            codeLbl.ForeColor = Ui.PrimaryDark;
            codeLbl.SetBounds(20, 44, 580, 54);
            f.Controls.Add(codeLbl);
            Label addr = new Label();
            addr.ForeColor = Ui.Muted;
            addr.SetBounds(20, 100, 580, 44);
            f.Controls.Add(addr);
            Label lbSave = new Label();
            lbSave.Text = "保存到";
            lbSave.SetBounds(20, 150, 60, 22);
            f.Controls.Add(lbSave);
            TextBox save = new TextBox();
            save.Text = dir;
            save.SetBounds(84, 148, 430, 24);
            f.Controls.Add(save);
            FlatButton change = new FlatButton();
            change.Text = "更改";
            change.SetBounds(522, 146, 78, 28);
            f.Controls.Add(change);
            TextBox log = new TextBox();
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.BackColor = Ui.CardSoft;
            log.SetBounds(20, 186, 580, 260);
            f.Controls.Add(log);
            FlatButton open = new FlatButton();
            open.Text = "打开文件夹";
            open.SetBounds(20, 458, 110, 36);
            f.Controls.Add(open);
            FlatButton stop = new FlatButton();
            stop.Kind = BtnKind.Primary;
            stop.Text = "停止并关闭";
            stop.SetBounds(470, 458, 130, 36);
            f.Controls.Add(stop);

            // addLog prefixes a clock time and routes every append through ui, the invoker
            // obtained for this dialog, before touching the TextBox.
            var ui = UiInvoker(f);
            Action<string> addLog = delegate(string s) {
                ui(delegate { log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n"); });
            };
            // The server starts with the trimmed folder text; later edits reach it only through
            // SaveRoot.
            ReceiverServer srv = new ReceiverServer(save.Text.Trim(), addLog);
            // The running server is also stored in the shared receiverServer field for the life of
            // the dialog.
            receiverServer = srv;
            string err;
            // On a failed start the reason is shown and the dialog is discarded without ever being
            // displayed.
            if (!srv.Start(out err)) {
                MessageBox.Show(err, "接收文件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The shared field is cleared only if it still refers to this server, so a
                // different server stored there is left alone.
                if (receiverServer == srv) receiverServer = null;
                f.Dispose();
                return;
            }
            codeLbl.Text = srv.Code;
            List<string> ips = LocalIPv4List();
            StringBuilder sb = new StringBuilder();
            foreach (string ip in ips) sb.Append("http://" + ip + ":" + srv.Port + "    ");
            if (sb.Length == 0) sb.Append("没有检测到局域网 IPv4 地址");
            addr.Text = "本机地址（同一局域网可访问）：" + sb.ToString();
            addLog("等待发送… 端口 " + srv.Port + "，配对码 " + srv.Code);
            addLog("提示：Windows 防火墙弹窗时请点“允许访问”。");
            change.Click += delegate {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                    dlg.Description = "选择接收文件保存到哪个文件夹";
                    if (dlg.ShowDialog(f) == DialogResult.OK) {
                        save.Text = dlg.SelectedPath;
                        // A new folder is applied to the running server at once and also saved as
                        // the default for the next receive.
                        srv.SaveRoot = dlg.SelectedPath;
                        try { Directory.CreateDirectory(dlg.SelectedPath); } catch {}
                        cfg.ReceiveDir = dlg.SelectedPath;
                        cfg.Save();
                        addLog("保存目录改为：" + dlg.SelectedPath);
                    }
                }
            };
            // Typed folders take effect when the box loses focus; an empty box is ignored, and a
            // folder that cannot be created is reported and leaves SaveRoot unchanged.
            save.Leave += delegate {
                string d = save.Text.Trim();
                if (d.Length == 0) return;
                try {
                    Directory.CreateDirectory(d);
                    srv.SaveRoot = d;
                    cfg.ReceiveDir = d;
                    cfg.Save();
                } catch (Exception e) {
                    MessageBox.Show("目录不可用：" + e.Message);
                }
            };
            open.Click += delegate {
                try { Process.Start("explorer.exe", "\"" + srv.SaveRoot + "\""); } catch {}
            };
            stop.Click += delegate { f.Close(); };
            // Stopping the server on close covers every way the dialog is closed; Stop is called
            // again after ShowDialog returns, each call guarded by a catch.
            f.FormClosing += delegate { try { srv.Stop(); } catch {} };

            DlgScale(f);
            // When RecvShot is set, DlgShot is raised and ShotDialog runs with the form and the
            // name dlg_recv before the dialog is shown.
            if (RecvShot) {
                DlgShot = true;
                ShotDialog(f, "dlg_recv");
            }
            f.ShowDialog(this);
            try { srv.Stop(); } catch {}
            if (receiverServer == srv) receiverServer = null;
            f.Dispose();
        }

        /// <summary>
        /// Collects distinct non-loopback IPv4 addresses from DNS for the host name; any DNS error
        /// just leaves the list empty.
        /// </summary>
        static List<string> LocalIPv4List()
        {
            List<string> list = new List<string>();
            try {
                foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName())) {
                    if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                    string s = ip.ToString();
                    if (!s.StartsWith("127.") && !list.Contains(s)) list.Add(s);
                }
            } catch {}
            // If DNS yields nothing usable, the single address from NetUtil.LocalIpv4 is used; the
            // list may still come back empty.
            if (list.Count == 0) {
                string nic;
                string one = NetUtil.LocalIpv4(out nic);
                if (!string.IsNullOrEmpty(one)) list.Add(one);
            }
            return list;
        }

        // ---- 发送到接收端：填接收端地址和配对码 ----
        void ShowSendDialog()
        {
            // Everything is collected before the dialog opens, so the counts and total size shown
            // are fixed for this dialog.
            if (selectedItems.Count == 0) { MessageBox.Show("先在左边选中要发送的文件或文件夹。", "发送到接收端"); return; }
            // files and rels are parallel lists: files[i] is the local path whose receiver-side
            // path is rels[i].
            List<string> files = new List<string>();   // 本机绝对路径
            List<string> rels = new List<string>();    // 相对路径
            // dirs lists every relative directory reached, empty ones included, alongside the file
            // lists.
            List<string> dirs = new List<string>();
            long total = 0;
            try {
                foreach (string item in selectedItems) {
                    if (Directory.Exists(item)) {
                        // A selected folder that is a reparse point is skipped whole, and
                        // AddSendDir skips reparse entries below it too.
                        if (PathUtil.IsReparsePoint(item)) continue;
                        string name = PathUtil.RootName(item);
                        dirs.Add(name);
                        AddSendDir(item, name, files, rels, dirs, ref total);
                    } else if (File.Exists(item)) {
                        files.Add(item);
                        rels.Add(Path.GetFileName(item));
                        // A file whose size cannot be read is still sent; it just adds nothing to
                        // the total.
                        try { total += new FileInfo(item).Length; } catch {}
                    }
                }
            } catch (Exception e) { MessageBox.Show(e.Message, "发送到接收端"); return; }

            Form f = new Form();
            f.Text = "发送到接收端";
            f.Icon = Icon;
            f.StartPosition = FormStartPosition.CenterParent;
            f.BackColor = Ui.Card;
            f.Font = Font;
            f.ClientSize = new Size(600, 460);
            f.MinimizeBox = false;

            Label lb1 = new Label();
            lb1.Text = "接收端 IP";
            lb1.SetBounds(20, 22, 80, 22);
            f.Controls.Add(lb1);
            TextBox host = new TextBox();
            host.SetBounds(104, 20, 220, 24);
            f.Controls.Add(host);
            Label lb2 = new Label();
            lb2.Text = "端口";
            lb2.SetBounds(340, 22, 44, 22);
            f.Controls.Add(lb2);
            TextBox port = new TextBox();
            port.SetBounds(386, 20, 70, 24);
            // The default port text is replaced below when a receiver was saved earlier.
            port.Text = "50515";
            f.Controls.Add(port);
            Label lb3 = new Label();
            lb3.Text = "配对码";
            lb3.SetBounds(20, 62, 80, 22);
            f.Controls.Add(lb3);
            TextBox code = new TextBox();
            code.SetBounds(104, 60, 120, 24);
            f.Controls.Add(code);
            string last = cfg.LastReceiver ?? "";
            // The saved receiver is split at its last colon; with no colon, or one in first place,
            // the fields keep their defaults.
            int colon = last.LastIndexOf(':');
            if (colon > 0) { host.Text = last.Substring(0, colon); port.Text = last.Substring(colon + 1); }
            Label lbt = new Label();
            lbt.ForeColor = Ui.Muted;
            lbt.Text = "共 " + files.Count + " 个文件、" + dirs.Count + " 个目录，" + Human(total);
            lbt.SetBounds(240, 62, 340, 22);
            f.Controls.Add(lbt);

            SlimBar bar = new SlimBar();
            bar.SetBounds(20, 102, 560, 10);
            // The bar runs 0–1000 so progress can move in tenths of a percent.
            bar.Maximum = 1000;
            f.Controls.Add(bar);
            Label pct = new Label();
            pct.Text = "0%";
            pct.SetBounds(20, 118, 560, 20);
            pct.ForeColor = Ui.Muted;
            f.Controls.Add(pct);
            TextBox log = new TextBox();
            log.Multiline = true;
            log.ReadOnly = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.BackColor = Ui.CardSoft;
            log.SetBounds(20, 146, 560, 240);
            f.Controls.Add(log);

            FlatButton snd = new FlatButton();
            snd.Kind = BtnKind.Primary;
            snd.Text = "开始发送";
            snd.SetBounds(340, 400, 110, 38);
            f.Controls.Add(snd);
            FlatButton cancel = new FlatButton();
            cancel.Text = "取消";
            cancel.SetBounds(460, 400, 90, 38);
            f.Controls.Add(cancel);

            // sending blocks a second click while a send runs; canceled is read by the worker
            // through the predicate given to Send.
            bool sending = false;
            bool canceled = false;
            var ui = UiInvoker(f);
            Action<string> addLog = delegate(string s) {
                ui(delegate { log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n"); });
            };
            snd.Click += delegate {
                if (sending) return;
                string h = host.Text.Trim();
                int p;
                // The port must parse as a positive integer; the code must be exactly six
                // characters, with digits not checked here.
                if (h.Length == 0 || !int.TryParse(port.Text.Trim(), out p) || p <= 0) {
                    MessageBox.Show("请填写接收端 IP 和端口。"); return;
                }
                string c = code.Text.Trim();
                if (c.Length != 6) { MessageBox.Show("请输入 6 位配对码。"); return; }
                sending = true;
                canceled = false;
                snd.Enabled = false;
                pct.Text = "0%";
                Thread th = new Thread(delegate() {
                    // FlowControl is static and shared, so it is reset and, when the limit option
                    // is on, given fresh limits for this send.
                    FlowControl.Reset();
                    bool ok = false;
                    string msg = "";
                    Stopwatch sw = Stopwatch.StartNew();
                    ReceiverClient cli = new ReceiverClient(h, p, c, addLog);
                    if (cfg.LimitEnabled) {
                        // Megabytes and kilobytes per second become bytes per second, e.g. 5 MB/s
                        // gives 5,242,880 and a 256 KB/s floor gives 262,144.
                        FlowControl.Limit = (long)cfg.LimitMBps * 1024 * 1024;
                        FlowControl.PerStreamFloor = (long)cfg.FloorKBps * 1024;
                    }
                    // Speed is the average since the start, e.g. 50 MiB done in 10 s is 5 MiB/s;
                    // 100 MiB left at that rate gives an ETA of 20 s.
                    cli.OnProgress = delegate(long done, long tot, double secs) {
                        long speed = secs > 0 ? (long)(done / secs) : 0;
                        double percent = tot > 0 ? Math.Min(100, done * 100.0 / tot) : 0;
                        double eta = speed > 0 && tot > done ? (tot - done) / (double)speed : 0;
                        ui(delegate {
                            pct.Text = percent.ToString("0.0") + "%   " + Human(speed) + "/s   剩余 " +
                                       (speed > 0 && tot > done ? Hms(eta) : "--:--");
                            // The expression reduces to percent × 10 to fit the 1000-step bar,
                            // e.g. 42.5% sets 425.
                            bar.Value = (int)Math.Round(percent * 10 / 10.0 * 10);
                            TaskbarProgress.Set(Handle, (int)Math.Round(percent));
                        });
                    };
                    try {
                        ok = cli.Send(files, rels, dirs, total, delegate() { return canceled; });
                        // A failure reads as cancelled when the user asked for it; otherwise the
                        // client's last error is shown.
                        if (!ok) msg = canceled ? "已取消" : cli.LastError;
                        else {
                            // The receiver is remembered only after a successful send, for
                            // prefilling next time.
                            cfg.LastReceiver = h + ":" + p;
                            cfg.Save();
                        }
                    } catch (Exception e) { msg = e.Message; }
                    // The global limits are zeroed after every send, whatever its outcome, so they
                    // do not carry over to other transfers.
                    FlowControl.Limit = 0;
                    FlowControl.PerStreamFloor = 0;
                    double sec = sw.Elapsed.TotalSeconds;
                    ui(delegate {
                        sending = false;
                        snd.Enabled = true;
                        TaskbarProgress.Clear(Handle);
                        if (ok) {
                            pct.Text = "100%  完成";
                            bar.Value = 1000;
                            addLog("完成：" + files.Count + " 个文件、" + Human(total) + "，用时 " + Hms(sec) + "，平均 " + Human(sec > 0 ? (long)(total / sec) : 0) + "/s");
                        } else {
                            addLog(msg);
                            MessageBox.Show(msg, "发送失败");
                        }
                    });
                });
                th.IsBackground = true;
                th.Start();
            };
            cancel.Click += delegate { canceled = true; f.Close(); };
            // Closing the dialog any way, not only through the cancel button, sets canceled so a
            // running send stops at its next check.
            f.FormClosing += delegate(object o, FormClosingEventArgs e2) { canceled = true; };

            DlgScale(f);
            f.ShowDialog(this);
            f.Dispose();
        }

        /// <summary>
        /// Recurses depth-first, adding each subdirectory to dirs before its contents, with '/'
        /// joining relative paths; a folder Photos holding 2020/a.jpg yields dirs Photos and
        /// Photos/2020 and rel Photos/2020/a.jpg.
        /// </summary>
        static void AddSendDir(string dir, string rel, List<string> files, List<string> rels,
                        List<string> dirs, ref long total)
        {
            try {
                foreach (string sub in Directory.GetDirectories(dir)) {
                    if (PathUtil.IsReparsePoint(sub)) continue;
                    string n = Path.GetFileName(sub);
                    string r = rel + "/" + n;
                    dirs.Add(r);
                    AddSendDir(sub, r, files, rels, dirs, ref total);
                }
                foreach (string file in Directory.GetFiles(dir)) {
                    if (PathUtil.IsReparsePoint(file)) continue;
                    files.Add(file);
                    rels.Add(rel + "/" + Path.GetFileName(file));
                    try { total += new FileInfo(file).Length; } catch {}
                }
            } catch (Exception e) {
                // Any failure is rethrown as an IOException naming the folder; since each
                // enclosing call catches it again, a deep error is wrapped once more per parent
                // level.
                throw new IOException("读取目录失败：" + dir + "（" + e.Message + "）");
            }
        }

        // ---- 最近传输：本次选择可随时重传 ----
        void ShowRecentDialog()
        {
            List<Dictionary<string, object>> records = new List<Dictionary<string, object>>();
            try {
                string file = Path.Combine(Cfg.Dir, "history.jsonl");
                if (File.Exists(file)) {
                    string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    // Only the last 200 lines of the history file are parsed; a line that fails to
                    // parse is skipped.
                    int from = Math.Max(0, lines.Length - 200);
                    for (int i = from; i < lines.Length; i++) {
                        try {
                            Dictionary<string, object> r = js.Deserialize<Dictionary<string, object>>(lines[i]);
                            if (r != null) records.Add(r);
                        } catch {}
                    }
                }
            } catch {}

            using (Form f = new Form()) {
                f.Text = "最近传输";
                f.StartPosition = FormStartPosition.CenterParent;
                f.BackColor = Ui.Card;
                f.Font = Font;
                f.ClientSize = new Size(760, 420);
                f.MinimizeBox = false;
                ListView lv = MakeListView(false);
                lv.SetBounds(14, 14, 732, 330);
                lv.Columns.Add("时间", 150);
                lv.Columns.Add("结果", 70);
                lv.Columns.Add("文件", 60);
                lv.Columns.Add("大小", 90);
                lv.Columns.Add("目标", 340);
                f.Controls.Add(lv);
                // Records are added in reverse so the newest run is listed first.
                for (int i = records.Count - 1; i >= 0; i--) {
                    Dictionary<string, object> r = records[i];
                    string time = r.ContainsKey("time") ? Convert.ToString(r["time"]) : "";
                    // Each field is read defensively: a missing key or unparsable value falls back
                    // to false, 0 or an empty string.
                    bool ok = false; if (r.ContainsKey("ok")) bool.TryParse(Convert.ToString(r["ok"]), out ok);
                    bool stopped = false; if (r.ContainsKey("stopped")) bool.TryParse(Convert.ToString(r["stopped"]), out stopped);
                    int files = 0; if (r.ContainsKey("files")) int.TryParse(Convert.ToString(r["files"]), out files);
                    long bytes = 0; if (r.ContainsKey("bytes")) long.TryParse(Convert.ToString(r["bytes"]), out bytes);
                    string target = r.ContainsKey("target") ? Convert.ToString(r["target"]) : "";
                    ListViewItem item = new ListViewItem(time);
                    // Stopped takes precedence over ok when choosing the result text.
                    item.SubItems.Add(stopped ? "已停止" : ok ? "完成" : "有失败");
                    item.SubItems.Add(files.ToString());
                    item.SubItems.Add(Human(bytes));
                    item.SubItems.Add(target);
                    // The whole parsed record rides on the row so the load button can read items,
                    // target and device.
                    item.Tag = r;
                    lv.Items.Add(item);
                }
                FlatButton load = new FlatButton();
                load.Kind = BtnKind.Primary;
                load.Text = "载入这次选择";
                load.SetBounds(520, 360, 130, 36);
                f.Controls.Add(load);
                FlatButton close = new FlatButton();
                close.Text = "关闭";
                close.SetBounds(660, 360, 86, 36);
                close.Click += delegate { f.Close(); };
                f.Controls.Add(close);
                load.Click += delegate {
                    if (lv.SelectedItems.Count == 0) { MessageBox.Show("先选一条记录"); return; }
                    Dictionary<string, object> r = (Dictionary<string, object>)lv.SelectedItems[0].Tag;
                    List<string> paths = new List<string>();
                    // Only an ArrayList value under items is read; anything else leaves the list
                    // empty and the load stops with the message below.
                    if (r.ContainsKey("items") && r["items"] is System.Collections.ArrayList) {
                        foreach (object o in (System.Collections.ArrayList)r["items"]) paths.Add(Convert.ToString(o));
                    }
                    // Paths that no longer exist as a file or folder are dropped; the rest go
                    // through the same handling as dropped files.
                    paths.RemoveAll(delegate(string p) { return !File.Exists(p) && !Directory.Exists(p); });
                    if (paths.Count == 0) { MessageBox.Show("这条记录里的文件已经不在了。"); return; }
                    HandleDroppedPaths(paths.ToArray());
                    if (r.ContainsKey("target")) {
                        remotePath = Convert.ToString(r["target"]);
                        if (txtRemote != null) txtRemote.Text = remotePath;
                    }
                    string dev = r.ContainsKey("device") ? Convert.ToString(r["device"]) : "";
                    // The device whose IP matches the record is selected, and the search ends at
                    // the first match.
                    foreach (ListViewItem it in lvDev.Items) {
                        Device d = it.Tag as Device;
                        if (d != null && d.Ip == dev) { it.Selected = true; break; }
                    }
                    f.Close();
                    lblStatus.Text = "已载入上次选择，点“开始传输”即可重传";
                };
                DlgScale(f);
                f.ShowDialog(this);
            }
        }

        // ---- 打包 ----
        void DoPack(bool thenTransfer)
        {
            // Ignored while a transfer or pack is running; the selection and a format must be
            // present before anything changes.
            if (transferring) return;
            if (selectedItems.Count == 0) { MessageBox.Show("请先在左侧选择要打包的文件或文件夹"); return; }
            if (!rbZip.Checked && !rbTar.Checked) {
                MessageBox.Show("请先选择打包格式：勾选「打包为 zip」或「打包为 tar」。\n\n" +
                    "两项都不勾＝不打包。", "还没选打包格式",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string localTarget = null;    // 打包后直传时的目标根目录
            if (thenTransfer) {
                // Pack-then-send needs the share connected and a target root; a null root ends
                // quietly here.
                if (!EnsureMounted()) { MessageBox.Show("共享未连接，已取消"); return; }
                localTarget = TargetRoot();
                if (localTarget == null) return;
            }
            string fmt = rbTar.Checked ? "tar" : "zip";
            string packSub, why;
            // A non-empty why means the subfolder text was rejected, and packing does not start.
            packSub = PathUtil.NormalizeRelative(txtSubdir.Text, out why);
            if (why != "") {
                MessageBox.Show("目标子目录不合法：\n" + why, "目标子目录",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // transferring is raised too, so the start button and other guards treat packing as a
            // busy run; packCancel is cleared here and read by the worker's cancel delegate.
            packing = true;
            packCancel = false;
            transferring = true;
            btnStart.Enabled = false;
            btnStop.Enabled = true;
            btnPackOnly.Enabled = false;
            pb.Value = 0;
            lblStatus.Text = "打包中…";
            AppendLog("=== 开始打包 " + selectedItems.Count + " 项 -> " + fmt + " ===");

            List<string> items = new List<string>(selectedItems);
            string localTargetCopy = localTarget;
            // The transport named SMB is preferred, otherwise the first one built; with none, null
            // is passed on.
            List<ITransport> packPool = BuildTransports(DeviceForRemote());
            ITransport packUse = null;
            foreach (ITransport t in packPool) if (t.Name == "SMB") { packUse = t; break; }
            if (packUse == null && packPool.Count > 0) packUse = packPool[0];
            // PackWorker packs with the progress on the bar, puts the buttons back on every
            // outcome and hands a finished archive to BeginTransfer when there is a target.
            new Thread(delegate() {
                PackWorker(fmt, packSub, items, localTargetCopy, packPool, packUse);
            }) { IsBackground = true }.Start();
        }

        // ---- 公共 UI ----
        void OpenTarget()
        {
            // The explorer opens only for a target folder that exists right now; otherwise the
            // user gets a short message.
            if (Directory.Exists(remotePath)) {
                try { Process.Start("explorer.exe", "\"" + remotePath + "\""); }
                catch (Exception ex) { MessageBox.Show("打开目录失败：" + ex.Message, "打开目标"); }
            } else {
                MessageBox.Show("目标目录不可用");
            }
        }
    }
}
