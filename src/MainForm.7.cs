/*
 * Holds three pieces of the main window's background work: estimating the size of the current
 * selection, packing selected items into an archive and optionally sending it, and the state and
 * send loop of the send-to-receiver dialog. Each runs on a worker thread and touches controls only
 * through SafeUi or the ui delegate. Shared flags coordinate them. selGen invalidates stale size
 * scans, and Packer.Pack polls packCancel. Every packing exit resets packing, transferring and the
 * buttons, except the hand-off to BeginTransfer, which clears only packing. SendState.canceled is
 * checked between files and polled by LanSender.SendFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LanTransfer
{
    public partial class MainForm : Form
    {
        // 后台统计选中项大小：最多前 200 项、最多 10 秒；gen 变了说明选择已更新，结果作废。
        void ScanSelectionSize(int gen, List<string> snap)
        {
            long total = 0;
            bool truncated = false;
            // One deadline covers the whole scan and is also passed to SizeScan, so a single huge
            // folder cannot run past the ten seconds.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            int limit = Math.Min(snap.Count, 200);
            for (int i = 0; i < limit; i++)
            {
                // Checked before each item so a superseded scan stops early; it is checked again
                // on the UI thread, because the selection can change while the callback waits.
                if (gen != selGen) return;
                if (DateTime.UtcNow > deadline) { truncated = true; break; }
                string path = snap[i];
                // Items that disappear or can't be read add nothing and do not stop the scan.
                try
                {
                    if (Directory.Exists(path))
                    {
                        long bytes; int files, dirs; bool cut;
                        SizeScan.Scan(path, out bytes, out files, out dirs, deadline, out cut);
                        total += bytes;
                        // cut means SizeScan hit the deadline inside this folder; the bytes it
                        // counted are still added before stopping.
                        if (cut) { truncated = true; break; }
                    }
                    else if (File.Exists(path))
                    {
                        total += new FileInfo(path).Length;
                    }
                }
                catch { }
            }

            long totalFinal = total;
            int n = snap.Count;
            bool partial = truncated;
            SafeUi(new Action(() =>
            {
                if (gen != selGen) return;
                // The 200-item note takes precedence over the partial note: with 250 items the
                // label shows 250 and the sum of the first 200, even if the deadline was also hit.
                if (n > 200)
                {
                    lblSel.Text = string.Format("已选 {0} 项，约 {1}（仅统计前 200 项）", n, Human(totalFinal));
                    return;
                }
                if (partial)
                {
                    lblSel.Text = string.Format("已选 {0} 项，已统计 {1}（目录较大没数完，实际更大）", n, Human(totalFinal));
                    return;
                }
                lblSel.Text = string.Format("已选 {0} 项，约 {1}", n, Human(totalFinal));
            }));
        }

        // 后台打包；有目标且有可用协议时接着把压缩包发送过去。
        void PackWorker(string fmt, string packSub, List<string> items, string localTarget, List<ITransport> packPool, ITransport packUse)
        {
            string archive = null;
            try
            {
                // The progress callback rounds the percentage for the bar and shows one decimal in
                // the label; the cancel function reads packCancel each time it is polled.
                archive = Packer.Pack(items, fmt, pct =>
                {
                    SafeUi(new Action(() =>
                    {
                        pb.Value = (int)Math.Round(pct);
                        lblPct.Text = pct.ToString("0.0") + "%";
                    }));
                }, () => packCancel);
                lastArchive = archive;
                long sz = new FileInfo(archive).Length;
                SafeUi(new Action(() => AppendLog("[打包] 完成：" + archive + "（" + Human(sz) + "）")));

                // A null localTarget means pack only, with nothing sent.
                if (localTarget != null)
                {
                    // Without a usable protocol the archive is kept, the UI is reset and the user
                    // is told it was not sent.
                    if (packUse == null)
                    {
                        SafeUi(new Action(() =>
                        {
                            packing = false;
                            transferring = false;
                            btnStart.Enabled = true;
                            btnStop.Enabled = false;
                            btnPackOnly.Enabled = true;
                            lblStatus.Text = "打包完成（未发送）";
                            MessageBox.Show("压缩包已生成，但当前设备没有可用的传输协议，未发送到目标。\n\n" + archive);
                        }));
                        return;
                    }
                    // The archive becomes a single one-file, one-stream task. Rel is the file name
                    // alone when packSub is empty, otherwise e.g. "out" + "/" + "x.zip" gives
                    // "out/x.zip".
                    var t = new CopyTask();
                    t.Src = archive;
                    t.Dst = localTarget;
                    t.Size = sz;
                    t.Files = 1;
                    t.IsDir = false;
                    t.DstFile = Path.Combine(localTarget, Path.GetFileName(archive));
                    t.T = packUse;
                    t.Rel = packSub.Length == 0 ? Path.GetFileName(archive) : packSub + "/" + Path.GetFileName(archive);
                    t.Streams = 1;
                    // packing is cleared here on the worker thread; transferring and the buttons
                    // are left to BeginTransfer.
                    packing = false;
                    SafeUi(new Action(() =>
                    {
                        var tasks = new List<CopyTask>();
                        tasks.Add(t);
                        // The receiving device's Ip is passed, or null when DeviceForRemote
                        // returns null.
                        BeginTransfer(tasks, packPool, DeviceForRemote() == null ? null : DeviceForRemote().Ip, false);
                    }));
                }
                else
                {
                    SafeUi(new Action(() =>
                    {
                        packing = false;
                        transferring = false;
                        btnStart.Enabled = true;
                        btnStop.Enabled = false;
                        btnPackOnly.Enabled = true;
                        lblStatus.Text = "打包完成";
                        MessageBox.Show("已生成：\n" + archive + "\n\n大小 " + Human(sz));
                    }));
                }
            }
            catch (Exception ex)
            {
                SafeUi(new Action(() =>
                {
                    packing = false;
                    transferring = false;
                    btnStart.Enabled = true;
                    btnStop.Enabled = false;
                    btnPackOnly.Enabled = true;
                    // Cancellation is judged by packCancel when this callback runs, not by the
                    // exception type. archive is set only after Pack returns, so the delete below
                    // applies only to failures after that point.
                    bool canceled = packCancel;
                    lblStatus.Text = canceled ? "已取消打包" : "打包失败";
                    AppendLog(canceled ? "打包已取消。" : "打包失败：" + ex.Message);
                    if (canceled && !string.IsNullOrEmpty(archive))
                    {
                        try { File.Delete(archive); } catch { }
                    }
                    // A cancel only logs; only real failures get a dialog.
                    if (!canceled)
                        MessageBox.Show("打包失败：\n" + ex.Message);
                }));
            }
        }

        // 「发送到接收端」窗口的状态与事件。
        sealed class SendState
        {
            /// <summary>
            /// files and rels are parallel: rels[i] is the receiver-side path for files[i]. dirs
            /// are created before any file is sent, and total is the byte sum that percentages are
            /// based on.
            /// </summary>
            public List<string> files;
            public List<string> rels;
            public List<string> dirs;
            public long total;
            public Form f;
            public TextBox host;
            public TextBox port;
            public TextBox code;
            public SlimBar bar;
            public Label pct;
            public TextBox log;
            public FlatButton send;
            public FlatButton cancel;
            /// <summary>
            /// Shared between the UI thread and the SendAll thread; canceled is reset at each start
            /// and set only by the stop and close handlers.
            /// </summary>
            public bool sending;
            public bool canceled;
            /// <summary>
            /// ui marshals an action to the window's thread; addLog writes one log line.
            /// </summary>
            public Action<Action> ui;
            public Action<string> addLog;
            public MainForm main;

            public void AppendLogLine(string s)
            {
                ui(() => log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n"));
            }

            public void OnSendClick(object sender, EventArgs e)
            {
                // Ignores clicks while a send is running, so only one SendAll thread exists at a
                // time.
                if (sending) return;
                string targetHost = host.Text.Trim();
                int targetPort;
                // The port must parse as an integer; its range is not checked here.
                if (targetHost.Length == 0 || !int.TryParse(port.Text.Trim(), out targetPort) || code.Text.Trim().Length == 0)
                {
                    MessageBox.Show("请填写接收端 IP、端口和配对码。", "发送到接收端");
                    return;
                }
                sending = true;
                canceled = false;
                send.Enabled = false;
                cancel.Text = "停止";
                string targetCode = code.Text.Trim();
                // The receiver is saved before connecting, so even a failed attempt is remembered.
                main.cfg.LastReceiver = targetHost + ":" + targetPort;
                main.cfg.Save();
                new Thread(() => SendAll(targetHost, targetPort, targetCode)) { IsBackground = true }.Start();
            }

            /// <summary>
            /// During a send this only requests a stop, which the loop sees at its next check;
            /// otherwise it closes the window.
            /// </summary>
            public void OnCancelClick(object sender, EventArgs e)
            {
                if (sending)
                {
                    canceled = true;
                    addLog("正在停止…");
                    return;
                }
                f.Close();
            }

            /// <summary>
            /// Answering Yes marks the send canceled and lets the window close; the background
            /// thread keeps running until it notices the flag.
            /// </summary>
            public void OnFormClosing(object sender, FormClosingEventArgs e)
            {
                if (!sending) return;
                if (MessageBox.Show(f, "仍在发送，确定停止并关闭？", "发送到接收端", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                canceled = true;
            }

            void SendAll(string targetHost, int targetPort, string targetCode)
            {
                string err;
                addLog("正在连接 " + targetHost + ":" + targetPort + " …");
                // Ping checks host, port and code before any directory or file is sent; on failure
                // the buttons are restored.
                if (!LanSender.Ping(targetHost, targetPort, targetCode, out err))
                {
                    addLog("连接失败：" + err);
                    ui(() =>
                    {
                        sending = false;
                        send.Enabled = true;
                        cancel.Text = "取消";
                        MessageBox.Show(f, "连接失败：\n" + err, "发送到接收端");
                    });
                    return;
                }
                addLog("连接成功，开始发送。");
                // A directory that can't be created is logged, and the files are still attempted.
                foreach (string dir in dirs)
                {
                    if (canceled) break;
                    if (!LanSender.MkDir(targetHost, targetPort, targetCode, dir, out err))
                        addLog("建目录失败：" + dir + "（" + err + "）");
                }

                long done = 0;
                int ok = 0;
                int fail = 0;
                for (int i = 0; i < files.Count; i++)
                {
                    if (canceled) break;
                    string file = files[i];
                    string rel = rels[i];
                    // before is the byte count finished before this file, and n is this file's
                    // bytes so far. With total 2000, before 500 and n 250, the bar (0–1000) gets
                    // 375 and the label 37%.
                    long before = done;
                    long sent = 0;
                    bool sentOk = LanSender.SendFile(targetHost, targetPort, targetCode, file, rel, n =>
                    {
                        sent = n;
                        ui(() =>
                        {
                            // A total of zero or less shows a full bar instead of dividing by
                            // zero.
                            bar.Value = total <= 0 ? 1000 : (int)Math.Min(1000L, (before + n) * 1000L / total);
                            pct.Text = (total <= 0 ? "100" : Math.Min(100L, (before + n) * 100L / total).ToString("0")) + "%";
                        });
                    }, () => canceled, addLog, out err);
                    if (sentOk)
                    {
                        long len = 0;
                        try { len = new FileInfo(file).Length; } catch { }
                        // Uses the last byte count reported by the callback, or the file's current
                        // length if none was reported. Clamping to total keeps done from passing
                        // it when files grew.
                        long got = sent > 0 ? sent : len;
                        done = Math.Min(total, before + Math.Max(0L, got));
                        ok++;
                        addLog("已发送：" + rel);
                    }
                    else
                    {
                        fail++;
                        addLog("失败：" + rel + "（" + err + "）");
                        // A failure during a stop ends the loop; other failures move on to the
                        // next file.
                        if (canceled) break;
                    }
                    ui(() =>
                    {
                        bar.Value = total <= 0 ? 1000 : (int)Math.Min(1000L, done * 1000L / total);
                        pct.Text = (total <= 0 ? "100" : Math.Min(100L, done * 100L / total).ToString("0")) + "%";
                    });
                }

                ui(() =>
                {
                    sending = false;
                    send.Enabled = true;
                    cancel.Text = "关闭";
                    int percent = total <= 0 ? 100 : (int)Math.Min(100L, done * 100L / total);
                    bar.Value = total <= 0 ? 1000 : (int)Math.Min(1000L, done * 1000L / total);
                    // The label shows the reached percent marked stopped or with failures; only a
                    // clean run shows 100%.
                    pct.Text = canceled ? percent.ToString("0") + "%（已停止）" : fail > 0 ? percent.ToString("0") + "%（有失败）" : "100%";
                    addLog("结束：成功 " + ok + "，失败 " + fail + (canceled ? "，已停止" : ""));
                    // A clean run gets a completion dialog, a stopped run gets none, and a run
                    // with failures gets a warning with the counts.
                    if (fail == 0 && !canceled)
                    {
                        MessageBox.Show(f, "发送完成，共 " + ok + " 个文件。", "发送到接收端");
                        return;
                    }
                    if (!canceled)
                        MessageBox.Show(f, "发送结束：成功 " + ok + " 个，失败 " + fail + " 个。\n失败项已保留在列表中，可修正后重试。", "发送到接收端", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                });
            }
        }
    }
}
