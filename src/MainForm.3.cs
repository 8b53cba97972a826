/*
 * Fills the device list from saved config or a background LAN scan, and edits per-device
 * credentials and protocol endpoints through modal dialogs that write back with cfg.Upsert and
 * then rebuild the list. Each row's Tag holds its Device, so SelectedDevice is the hand-off point
 * every action reads from, and edits change that same object. ScanLan and RunBench do their work
 * on background threads and touch controls only through SafeUi. The scanning and transferring
 * flags decide whether the start button is enabled. Connecting mounts the share, may replace
 * LastShare with the share name actually used, checks that the share is writable, then loads the
 * remote pane and calls AutoBench.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.IO.Compression;
using Renci.SshNet;

namespace LanTransfer
{
    // ====================================================================
    //  主窗体：设备列表 + 双栏文件 + 并行传输 + 链路体检
    // ====================================================================
    public partial class MainForm : Form
    {
        // ---------------- 设备列表 ----------------
        void LoadDeviceRows()
        {
            // Remember the selected IP before the list is cleared, so the same device can be
            // reselected after the rebuild; with no selection the empty string is used.
            string prev = "";
            Device selPrev = SelectedDevice();
            if (selPrev != null) prev = selPrev.Ip;
            lvDev.BeginUpdate();
            lvDev.Items.Clear();
            // 已保存的设备按“最近使用”排序
            List<Device> ds = new List<Device>(cfg.Devices);
            // The sort is descending because b is compared with a, using an ordinal comparison of
            // the stored strings; a null LastUsed counts as empty, so never-used devices sink to
            // the bottom. The order reflects recency only as far as the LastUsed text sorts in
            // time order.
            ds.Sort(delegate(Device a, Device b)
            { return string.Compare(b.LastUsed ?? "", a.LastUsed ?? "", StringComparison.Ordinal); });
            foreach (Device d in ds)
            {
                // Column order is name (or the IP when there is no name), IP, share, protocols,
                // recommendation, status; ConnectSelected writes the status through SubItems[5],
                // so this order must stay in step with it.
                ListViewItem it = new ListViewItem(string.IsNullOrEmpty(d.Name) ? d.Ip : d.Name);
                it.SubItems.Add(d.Ip);
                it.SubItems.Add(d.LastShare ?? "");
                it.SubItems.Add(d.ProtocolText());
                it.SubItems.Add(BenchStore.RecommendText(d));
                it.SubItems.Add("已保存");
                // The Tag keeps the Device object itself rather than a copy, which lets
                // SelectedDevice hand dialogs the instance that cfg holds.
                it.Tag = d;
                lvDev.Items.Add(it);
            }
            lvDev.EndUpdate();
            // reselect the previously selected device, else the first row
            ListViewItem select = null;
            // The IP match ignores case, so the selection survives even if the stored IP text
            // differs only in case.
            foreach (ListViewItem it in lvDev.Items)
            {
                Device d = it.Tag as Device;
                if (d != null && string.Equals(d.Ip, prev, StringComparison.OrdinalIgnoreCase)) { select = it; break; }
            }
            // When the previous device is gone (or nothing was selected), fall back to the first
            // row so actions always have a target while the list is non-empty.
            if (select == null && lvDev.Items.Count > 0) select = lvDev.Items[0];
            // EnsureVisible is wrapped so that a failure to scroll never interrupts the rebuild.
            if (select != null) { select.Selected = true; select.Focused = true; try { select.EnsureVisible(); } catch { } }
            SetDevCount();
            Ui.FitLater(lvDev);
        }

        /// <summary>
        /// When dev is null, the row is tagged with a minimal Device holding only Ip and LastShare,
        /// and the protocol column shows SMB. The status text "connected" colours the row green,
        /// any status containing the failure word colours it red, and anything else keeps the
        /// default colour. The device count is refreshed after every single row.
        /// </summary>
        void AddDeviceRow(string name, string ip, string share, string status, Device dev)
        {
            ListViewItem it = new ListViewItem(name);
            it.SubItems.Add(ip);
            it.SubItems.Add(share == null ? "" : share);
            it.SubItems.Add(dev == null ? "SMB" : dev.ProtocolText());
            it.SubItems.Add(dev == null ? "" : BenchStore.RecommendText(dev));
            it.SubItems.Add(status);
            it.Tag = dev == null ? new Device { Ip = ip, LastShare = share } : dev;
            if (status == "已连接") it.ForeColor = Color.FromArgb(19, 115, 51);
            else if (status.IndexOf("失败") >= 0) it.ForeColor = Color.FromArgb(179, 38, 30);
            lvDev.Items.Add(it);
            SetDevCount();
        }

        void SetDevCount()
        {
            // Returns early while the count label does not exist yet.
            if (lblDevCount == null) return;
            int n = lvDev.Items.Count;
            lblDevCount.Text = n == 0 ? "还没有设备，点右上角＋添加" : n + " 台已保存";
        }

        /// <summary>
        /// Reads the first selected row's Tag; every row builder in this class tags a Device, so
        /// the cast holds for these rows. Returns null when nothing is selected.
        /// </summary>
        Device SelectedDevice()
        {
            if (lvDev.SelectedItems.Count == 0) return null;
            return (Device)lvDev.SelectedItems[0].Tag;
        }

        void UpdateMountLabel()
        {
            Device d = SelectedDevice();
            if (d == null) { lblMount.Text = "未连接"; return; }
            string share = d.LastShare == null ? "" : d.LastShare;
            // IsMounted is only consulted when a share name exists; without one the label reads
            // not connected, and the UNC text is still built from the IP and the empty share.
            bool mounted = !string.IsNullOrEmpty(share) && NetUtil.IsMounted(d.Ip, share);
            lblMount.Text = (mounted ? "已连接 " : "未连接 ") + NetUtil.Unc(d.Ip, share);
            lblMount.ForeColor = mounted ? Color.FromArgb(19, 115, 51) : Color.Gray;
        }

        // ---------------- 添加设备：局域网扫描 ----------------
        void ScanLan()
        {
            // Re-entry guard: a second click while a scan runs only updates the label. The worker
            // clears scanning in its finally block.
            if (scanning) { lblScanInfo.Text = "正在扫描，请稍候…"; return; }
            scanning = true;
            scanCancel = false;
            lblScanInfo.Text = "扫描中…";
            btnStart.Enabled = false;
            if (btnScanCancel != null) btnScanCancel.Visible = true;
            // The worker runs four phases in order: UDP discovery, a subnet port scan, a recheck
            // of saved devices that were not found, and an online probe of every result. After
            // these, it makes a single UI call with the collected list.
            Thread t = new Thread(delegate()
            {
                List<Device> found = new List<Device>();
                int probeCount = 0;
                try
                {
                    // 1) 本机直连口广播发现：已装有 LanExpress 的机器无需填共享名即可添加
                    try
                    {
                        string localIp, localBcast;
                        // localIp is used to drop this machine's own discovery reply along with
                        // loopback addresses.
                        localIp = NetUtil.LocalIpv4(out localBcast);
                        foreach (string[] h in LanDiscovery.Discover(1200))
                        {
                            if (scanCancel) break;
                            // Each discovery reply is a string array: index 1 is the name, index 2
                            // the IP, and the optional index 3 a receive port, where "0" means no
                            // port was reported; replies shorter than three fields are skipped.
                            if (h.Length < 3) continue;
                            string ip = h[2];
                            if (ip == localIp || ip.StartsWith("127.")) continue;
                            bool dup = false;
                            foreach (Device fx in found) if (fx.Ip == ip) { dup = true; break; }
                            if (dup) continue;
                            // A saved Device is reused when one exists, so its credentials and
                            // protocol settings carry over; Kind and OpenPorts are then written
                            // onto that saved object itself.
                            Device dk = cfg.Find(ip);
                            Device dv = dk ?? new Device { Name = h[1], Ip = ip, LastShare = "" };
                            dv.Kind = "LanExpress 接收端";
                            dv.OpenPorts = (h.Length > 3 && h[3] != "0") ? ("接收端口 " + h[3]) : "已安装 LanExpress";
                            found.Add(dv);
                        }
                    }
                    catch { }
                    // Any discovery error is swallowed so that the subnet scan still runs.
                    // Returning here still goes through the finally block, which restores the
                    // buttons.
                    if (scanCancel) return;
                    // 2) 子网扫描 + 端口指纹
                    Action<int, int> progress = delegate(int done, int total)
                    {
                        SafeUi(delegate { lblScanInfo.Text = string.Format("扫描中 {0}/{1}", done, total); });
                    };
                    // The cancel predicate re-reads scanCancel on each call, which lets the cancel
                    // button stop the subnet scan part-way.
                    List<HostProbe> live = PortProbe.ScanSubnet(progress, delegate { return scanCancel; });
                    probeCount = live.Count;
                    if (scanCancel) { SafeUi(delegate { lblScanInfo.Text = "扫描已取消"; }); return; }
                    foreach (HostProbe h in live)
                    {
                        bool dup = false;
                        foreach (Device x in found) if (x.Ip == h.Ip) { dup = true; break; }
                        if (dup) continue; // 已被 UDP 发现覆盖
                        // When no NetBIOS name comes back (empty string), the device is named
                        // after its IP.
                        string nb = NetUtil.NetbiosName(h.Ip, 2);
                        Device k = cfg.Find(h.Ip);
                        Device d = k ?? new Device { Name = (nb == "" ? h.Ip : nb), Ip = h.Ip, LastShare = "" };
                        d.Kind = PortProbe.Kind(h.Ports);
                        d.OpenPorts = PortProbe.OpenPortsText(h.Ports);
                        found.Add(d);
                    }
                    // 已保存但本次没扫到的设备，补上（445 二次确认）
                    foreach (Device d in cfg.Devices)
                    {
                        bool inFound = false;
                        foreach (Device x in found) if (x.Ip == d.Ip) { inFound = true; break; }
                        if (!inFound && NetUtil.Probe445(d.Ip, 1500)) found.Add(d);
                    }
                    if (scanCancel) return;
                    // 逐台确认在线（每台 700ms 上限）再汇总显示
                    Dictionary<string, bool> onlineMap = new Dictionary<string, bool>();
                    foreach (Device d in found)
                    {
                        bool on = NetUtil.Probe445(d.Ip, 700);
                        onlineMap[d.Ip] = on;
                    }
                    // RefreshDeviceList receives the whole list at once, so the ListView is
                    // rebuilt a single time on the UI thread.
                    SafeUi(delegate { RefreshDeviceList(found, probeCount, onlineMap); });
                }
                catch (Exception ex)
                {
                    // Trace is guarded separately so that a logging failure cannot stop the error
                    // message from reaching the label.
                    try { Trace("scan:error " + ex); } catch { }
                    SafeUi(delegate { lblScanInfo.Text = "扫描失败：" + ex.Message; });
                }
                finally
                {
                    // The start button is re-enabled only when no transfer is running, because a
                    // transfer also depends on it being disabled.
                    scanning = false;
                    SafeUi(delegate
                    {
                        btnStart.Enabled = !transferring;
                        if (btnScanCancel != null) btnScanCancel.Visible = false;
                    });
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on the UI thread. Any device missing from onlineMap, or every device when the map
        /// is null, is probed inline with a 300 limit, which blocks the UI while it waits. The
        /// label counts found.Count, while the log reports the count argument, which ScanLan passes
        /// as the number of live subnet hosts.
        /// </summary>
        void RefreshDeviceList(List<Device> found, int count, Dictionary<string, bool> onlineMap)
        {
            Device prev = SelectedDevice();
            string prevIp = prev == null ? "" : prev.Ip;
            lvDev.BeginUpdate();
            lvDev.Items.Clear();
            foreach (Device d in found)
            {
                bool online;
                if (onlineMap == null || !onlineMap.TryGetValue(d.Ip, out online))
                    online = NetUtil.Probe445(d.Ip, 300);
                string st = online ? "在线" : "离线";
                // Status reads online or offline, followed by the device kind when one is known,
                // for example "online · NAS".
                if (!string.IsNullOrEmpty(d.Kind)) st = st + " · " + d.Kind;
                // AddDeviceRow is called between BeginUpdate and EndUpdate, so the per-row count
                // updates do not cause repaints.
                AddDeviceRow(d.Name, d.Ip, d.LastShare, st, d);
            }
            lvDev.EndUpdate();
            // restore previous selection
            ListViewItem select = null;
            foreach (ListViewItem it in lvDev.Items)
            {
                Device d = it.Tag as Device;
                // Reselection matches by IP, ignoring case, just as LoadDeviceRows does.
                if (d != null && string.Equals(d.Ip, prevIp, StringComparison.OrdinalIgnoreCase)) { select = it; break; }
            }
            if (select == null && lvDev.Items.Count > 0) select = lvDev.Items[0];
            if (select != null) { select.Selected = true; select.Focused = true; }
            lblScanInfo.Text = string.Format("发现 {0} 台设备（含 UDP 快传发现）", found.Count);
            btnStart.Enabled = !transferring;
            AppendLog(string.Format("扫描完成，发现 {0} 台设备",  count));
        }

        // ---------------- 链路体检 (ping-pong) ----------------
        List<ITransport> BuildTransports(Device d)
        {
            // Returns an empty list for a null device. The password is decrypted once and shared
            // by every transport. SMB is included only when a share name is set, and the other
            // protocols only when their flag is on; the order SMB, FTP, SFTP, WebDAV is also the
            // order in which RunBench tests them.
            List<ITransport> list = new List<ITransport>();
            if (d == null) return list;
            string pwd = Crypto.Plain(d);
            if (!string.IsNullOrEmpty(d.LastShare))
                list.Add(new SmbTransport(d.Ip, d.LastShare, d.User, pwd, AppendLog));
            if (d.UseFtp)
                list.Add(new FtpTransport(d.Ip, d.FtpPort, d.FtpRoot, d.User, pwd, d.FtpTls, AppendLog));
            if (d.UseSftp)
            {
                SftpTransport sf = new SftpTransport(d.Ip, d.SftpPort, d.SftpRoot, d.User, pwd, AppendLog);
                // The expected host key is the stored fingerprint; EditDevice clears it on reset
                // or when the IP changes.
                sf.ExpectedHostKey = d.SftpHostKey;
                // The callback captures d, so a fingerprint reported by the transport is stored on
                // the device and persisted straight away through Upsert.
                sf.SaveHostKey = delegate(string fp) { d.SftpHostKey = fp; cfg.Upsert(d); };
                list.Add(sf);
            }
            if (d.UseDav)
                list.Add(new DavTransport(d.Ip, d.DavPort, d.DavPort == 443, d.DavRoot, d.User, pwd, AppendLog));
            return list;
        }

        /// <summary>
        /// The dialog copies the device's values into controls, and only the Save handler writes
        /// them back to d. Cancel, or closing the window, leaves the device untouched.
        /// </summary>
        void EditProtocols()
        {
            Device d = SelectedDevice();
            if (d == null) { MessageBox.Show("请先在设备列表中选择一台设备"); return; }
            Form f = new Form();
            f.BackColor = Ui.Card;
            f.Text = "协议端点设置 - " + d.Name;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterParent;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ClientSize = new Size(520, 264);
            f.Font = Font;
            Label lb = new Label();
            lb.Text = "同一账号密码，勾选后参与“测速选优”；SMB 始终启用。";
            lb.ForeColor = Color.Gray;
            lb.SetBounds(18, 12, 484, 20);
            f.Controls.Add(lb);

            // Protocol rows are spaced 40 apart starting at 42, so FTP, SFTP and WebDAV sit at 42,
            // 82 and 122.
            int y = 42;
            CheckBox cbFtp = new CheckBox();
            cbFtp.Text = "FTP / FTPS";
            cbFtp.SetBounds(18, y, 112, 24);
            cbFtp.Checked = d.UseFtp;
            f.Controls.Add(cbFtp);
            Label l1 = new Label(); l1.Text = "端口"; l1.TextAlign = ContentAlignment.MiddleLeft; l1.SetBounds(138, y+1, 34, 22); f.Controls.Add(l1);
            TextBox tf = new TextBox(); tf.SetBounds(176, y, 56, 24); tf.Text = d.FtpPort.ToString(); f.Controls.Add(tf);
            CheckBox cbTls = new CheckBox(); cbTls.Text = "TLS"; cbTls.SetBounds(248, y, 62, 24); cbTls.Checked = d.FtpTls; f.Controls.Add(cbTls);
            Label l2 = new Label(); l2.Text = "根路径"; l2.TextAlign = ContentAlignment.MiddleLeft; l2.SetBounds(318, y+1, 46, 22); f.Controls.Add(l2);
            TextBox tr1 = new TextBox(); tr1.SetBounds(366, y, 138, 24); tr1.Text = d.FtpRoot ?? ""; f.Controls.Add(tr1);

            y += 40;
            CheckBox cbSftp = new CheckBox();
            cbSftp.Text = "SFTP";
            cbSftp.SetBounds(18, y, 112, 24);
            cbSftp.Checked = d.UseSftp;
            f.Controls.Add(cbSftp);
            Label l3 = new Label(); l3.Text = "端口"; l3.TextAlign = ContentAlignment.MiddleLeft; l3.SetBounds(138, y+1, 34, 22); f.Controls.Add(l3);
            TextBox tsp = new TextBox(); tsp.SetBounds(176, y, 56, 24); tsp.Text = d.SftpPort.ToString(); f.Controls.Add(tsp);
            Label l4 = new Label(); l4.Text = "根路径"; l4.TextAlign = ContentAlignment.MiddleLeft; l4.SetBounds(318, y+1, 46, 22); f.Controls.Add(l4);
            TextBox tr2 = new TextBox(); tr2.SetBounds(366, y, 138, 24); tr2.Text = d.SftpRoot ?? ""; f.Controls.Add(tr2);

            y += 40;
            CheckBox cbDav = new CheckBox();
            cbDav.Text = "WebDAV";
            cbDav.SetBounds(18, y, 112, 24);
            cbDav.Checked = d.UseDav;
            f.Controls.Add(cbDav);
            Label l5 = new Label(); l5.Text = "端口"; l5.TextAlign = ContentAlignment.MiddleLeft; l5.SetBounds(138, y+1, 34, 22); f.Controls.Add(l5);
            TextBox td = new TextBox(); td.SetBounds(176, y, 56, 24); td.Text = d.DavPort.ToString(); f.Controls.Add(td);
            Label l6 = new Label(); l6.Text = "根路径"; l6.TextAlign = ContentAlignment.MiddleLeft; l6.SetBounds(318, y+1, 46, 22); f.Controls.Add(l6);
            TextBox tr3 = new TextBox(); tr3.SetBounds(366, y, 138, 24); tr3.Text = d.DavRoot ?? ""; f.Controls.Add(tr3);

            Label note = new Label();
            note.Text = "说明：端口 443 视为 HTTPS。WebDAV 不支持断点续传，也不参与分块并行。";
            note.ForeColor = Color.Gray;
            note.SetBounds(18, 166, 484, 22);
            f.Controls.Add(note);

            FlatButton ok = new FlatButton(); ok.Text = "保存"; ok.Kind = BtnKind.Primary; ok.SetBounds(300, 210, 90, 34);
            FlatButton cancel = new FlatButton(); cancel.Text = "取消"; cancel.SetBounds(400, 210, 90, 34);
            f.Controls.Add(ok); f.Controls.Add(cancel);
            cancel.Click += delegate { f.Close(); };
            ok.Click += delegate
            {
                d.UseFtp = cbFtp.Checked;
                d.FtpTls = cbTls.Checked;
                int v;
                // A port changes only when the text parses as a positive integer; "abc", "0" or
                // "-21" keep the previous port, while root paths are always overwritten, even with
                // empty text.
                if (int.TryParse(tf.Text.Trim(), out v) && v > 0) d.FtpPort = v;
                d.FtpRoot = tr1.Text.Trim();
                d.UseSftp = cbSftp.Checked;
                if (int.TryParse(tsp.Text.Trim(), out v) && v > 0) d.SftpPort = v;
                d.SftpRoot = tr2.Text.Trim();
                d.UseDav = cbDav.Checked;
                if (int.TryParse(td.Text.Trim(), out v) && v > 0) d.DavPort = v;
                d.DavRoot = tr3.Text.Trim();
                // Persist first, then rebuild the list; d stays selected because the rebuild
                // reselects it by IP.
                cfg.Upsert(d);
                LoadDeviceRows();
                f.Close();
                AppendLog("[协议] " + d.Name + " 启用：" + d.ProtocolText() + "（点“测速选优”实测各协议速度）");
            };
            DlgScale(f);
            ShotDialog(f, "dlg_proto");
            f.ShowDialog(this);
        }

        void RunBench()
        {
            Device d = SelectedDevice();
            if (d == null) { MessageBox.Show("请先在设备列表中选择一台设备"); return; }
            // Transports are created on the UI thread before the confirmation prompt, so a device
            // with no endpoints is rejected without any network work.
            List<ITransport> ts = BuildTransports(d);
            if (ts.Count == 0) { MessageBox.Show("该设备没有可用端点，请先在“协议设置”里填写共享名或勾选协议"); return; }
            if (MessageBox.Show("将对 " + d.Name + " 的 " + ts.Count + " 个协议各做一次写入测速（每个约 8MB + 40 个小文件）。\n继续？",
                "测速选优", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // The start button stays disabled for the whole benchmark and is restored on
            // completion only when no transfer is running.
            btnStart.Enabled = false;
            AppendLog("=== 开始链路体检：" + d.Name + "（" + d.ProtocolText() + "）===");
            Thread t = new Thread(delegate()
            {
                List<BenchResult> res = new List<BenchResult>();
                foreach (ITransport transport in ts)
                {
                    ITransport tr = transport;
                    // Each transport is benchmarked in turn, and its log lines are marshalled to
                    // the UI as they arrive.
                    BenchResult r = Bench.Run(tr, 8, 40, 4, delegate(string s) { SafeUi(delegate { AppendLog(s); }); });
                    res.Add(r);
                    // Each transport is disposed right after its own run; a failure to dispose is
                    // ignored so the remaining protocols are still tested.
                    try { tr.Dispose(); } catch { }
                }
                // Results are saved under the device IP on the worker thread before the UI
                // callback runs, so the rebuilt list and the message below already read the new
                // recommendation.
                BenchStore.Save(d.Ip, res);
                SafeUi(delegate
                {
                    LoadDeviceRows();
                    btnStart.Enabled = !transferring;
                    string text = "测速结果：\r\n";
                    foreach (BenchResult r in res) text += "  " + r.Summary() + "\r\n";
                    text += "\r\n推荐：" + BenchStore.RecommendText(d) + "\r\n";
                    AppendLog("=== 体检结束 ===");
                    MessageBox.Show(text, "链路体检", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            });
            t.IsBackground = true;
            t.Start();
        }

        // ---------------- 设备凭据对话框 ----------------
        void EditSelectedDevice()
        {
            Device d = SelectedDevice();
            if (d == null) { MessageBox.Show("请先在设备列表中选择一台设备"); return; }
            EditDevice(d);
        }

        /// <summary>
        /// dev may be null when adding a new device, which leaves every field blank. Save builds a
        /// fresh Device rather than editing dev, copies protocol settings across from dev when
        /// there is one, and passes it to Upsert.
        /// </summary>
        void EditDevice(Device dev)
        {
            Form f = new Form();
            f.BackColor = Ui.Card;
            f.Text = "设备凭据";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterParent;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.ClientSize = new Size(430, 266);
            f.Font = Font;

            Label l1 = new Label(); l1.Text = "名称"; l1.SetBounds(16, 20, 90, 20); f.Controls.Add(l1);
            TextBox tName = new TextBox(); tName.SetBounds(110, 16, 290, 24);
            tName.Text = dev == null ? "" : dev.Name;
            f.Controls.Add(tName);

            Label l2 = new Label(); l2.Text = "IP 地址"; l2.SetBounds(16, 56, 90, 20); f.Controls.Add(l2);
            TextBox tIp = new TextBox(); tIp.SetBounds(110, 52, 290, 24);
            tIp.Text = dev == null ? "" : dev.Ip;
            f.Controls.Add(tIp);

            Label l3 = new Label(); l3.Text = "共享名"; l3.SetBounds(16, 92, 90, 20); f.Controls.Add(l3);
            TextBox tShare = new TextBox(); tShare.SetBounds(110, 88, 290, 24);
            tShare.Text = dev == null ? "" : (dev.LastShare == null ? "" : dev.LastShare);
            f.Controls.Add(tShare);

            Label l4 = new Label(); l4.Text = "用户名"; l4.SetBounds(16, 128, 90, 20); f.Controls.Add(l4);
            TextBox tUser = new TextBox(); tUser.SetBounds(110, 124, 290, 24);
            tUser.Text = dev == null ? "" : (dev.User == null ? "" : dev.User);
            f.Controls.Add(tUser);

            Label l5 = new Label(); l5.Text = "密码"; l5.SetBounds(16, 164, 90, 20); f.Controls.Add(l5);
            TextBox tPwd = new TextBox(); tPwd.SetBounds(110, 160, 290, 24);
            tPwd.UseSystemPasswordChar = true;
            tPwd.Text = dev == null ? "" : Crypto.Plain(dev);
            f.Controls.Add(tPwd);
            Label note = new Label();
            note.Text = "密码用 Windows DPAPI 加密保存";
            note.ForeColor = Color.Gray;
            note.SetBounds(176, 192, 238, 20);
            f.Controls.Add(note);

            // The reset only marks a flag; nothing changes unless Save is pressed afterwards.
            bool resetHostKey = false;
            FlatButton btnReset = new FlatButton();
            btnReset.Text = "重置 SFTP 指纹";
            btnReset.Kind = BtnKind.Secondary;
            btnReset.SetBounds(16, 188, 150, 26);
            btnReset.Click += delegate { resetHostKey = true; btnReset.Text = "已标记重置"; };
            f.Controls.Add(btnReset);

            FlatButton ok = new FlatButton(); ok.Text = "保存并连接"; ok.Kind = BtnKind.Primary; ok.SetBounds(200, 220, 110, 32);
            FlatButton cancel = new FlatButton(); cancel.Text = "取消"; cancel.SetBounds(320, 220, 80, 32);
            f.Controls.Add(ok); f.Controls.Add(cancel);
            cancel.Click += delegate { f.Close(); };
            ok.Click += delegate
            {
                string ip = tIp.Text.Trim();
                // An empty IP keeps the dialog open; an empty name falls back to the IP.
                if (ip == "") { MessageBox.Show("IP 不能为空", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                Device d = new Device();
                d.Name = tName.Text.Trim() == "" ? ip : tName.Text.Trim();
                d.Ip = ip;
                d.User = tUser.Text.Trim();
                d.Pwd = tPwd.Text;
                d.LastShare = tShare.Text.Trim();
                if (dev != null)
                {
                    d.UseFtp = dev.UseFtp; d.FtpTls = dev.FtpTls; d.FtpPort = dev.FtpPort; d.FtpRoot = dev.FtpRoot;
                    d.UseSftp = dev.UseSftp; d.SftpPort = dev.SftpPort; d.SftpRoot = dev.SftpRoot;
                    // The stored SFTP fingerprint is kept only when reset was not pressed and the
                    // IP is unchanged. For example, moving a device from .10 to .20 clears it, so
                    // the next SFTP connection starts without an expected host key.
                    d.SftpHostKey = (resetHostKey ? "" : (dev != null && string.Equals(dev.Ip, ip, StringComparison.OrdinalIgnoreCase) ? dev.SftpHostKey : ""));
                    d.UseDav = dev.UseDav; d.DavPort = dev.DavPort; d.DavRoot = dev.DavRoot;
                }
                string err = "";
                string used = "";
                bool mounted = true;
                // A mount is attempted only when a share is given; with no share, mounted stays
                // true, so the device is saved silently and no remote folder is opened.
                if (!string.IsNullOrEmpty(d.LastShare))
                    mounted = NetUtil.MountEx(ip, d.LastShare, d.User, d.Pwd, out err, out used, AppendLog);
                // MountEx may report a different share name that actually worked; it replaces the
                // typed one only on success.
                if (mounted && !string.IsNullOrEmpty(used)) d.LastShare = used;
                // The device is saved even when the mount fails, so the typed credentials are
                // kept, and the dialog closes before the error message is shown.
                cfg.Upsert(d);
                LoadDeviceRows();
                f.Close();
                if (!mounted)
                {
                    MessageBox.Show("连接未成功：\n" + NetError.Friendly(err), "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (!string.IsNullOrEmpty(d.LastShare))
                {
                    AppendLog("[挂载] " + NetUtil.Unc(ip, d.LastShare) + " 成功");
                    LoadRemote(NetUtil.Unc(ip, d.LastShare));
                    UpdateMountLabel();
                }
            };
            DlgScale(f);
            ShotDialog(f, "dlg_cred");
            f.ShowDialog(this);
        }

        // ---------------- 连接/打开当前选中设备 ----------------
        void ConnectSelected(bool openRoot)
        {
            Device d = SelectedDevice();
            if (d == null) { MessageBox.Show("请先选择一台设备"); return; }
            string share = d.LastShare == null ? "" : d.LastShare;
            if (share == "") { EditDevice(d); return; }
            string err, used, cred;
            bool readOnly;
            bool ok = NetUtil.AutoMount(d.Ip, share, d.User, Crypto.Plain(d), out used, out err, out cred, out readOnly, AppendLog);
            // The used share is persisted only when it differs ignoring case; for example, a saved
            // "data" and a used "DATA" count as equal and are not rewritten.
            if (ok && !string.Equals(used, share, StringComparison.OrdinalIgnoreCase))
            {
                share = used;
                d.LastShare = used;
                cfg.Upsert(d);
            }
            AppendLog("[挂载] " + NetUtil.Unc(d.Ip, share) + (ok ? " 成功" : " 失败：" + err));
            // The read-only case is checked before ok, so it wins whatever ok holds. err then
            // carries the message shown in the warning, and the remote pane opens only if the UNC
            // folder exists.
            if (readOnly)
            {
                UpdateMountLabel();
                if (openRoot && Directory.Exists(NetUtil.Unc(d.Ip, share))) LoadRemote(NetUtil.Unc(d.Ip, share));
                MessageBox.Show(err, "只能读取，无法传输", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (ok)
            {
                UpdateMountLabel();
                // 列表里该设备标为已连接
                if (lvDev.SelectedItems.Count > 0)
                {
                    // Index 5 is the status column laid out by the row builders.
                    lvDev.SelectedItems[0].SubItems[5].Text = "已连接";
                    lvDev.SelectedItems[0].ForeColor = Color.FromArgb(19, 115, 51);
                }
                // 写入自检：能挂载 ≠ 能传输
                string why;
                // A failed write probe is only logged; the connection still proceeds to load the
                // folder and run AutoBench.
                if (!NetUtil.ProbeWrite(NetUtil.Unc(d.Ip, share), out why))
                    AppendLog("[提示] 该共享为只读：" + why);
                if (openRoot) LoadRemote(NetUtil.Unc(d.Ip, share));
                AutoBench(d);
            }
            else
            {
                MessageBox.Show("连接失败：\n" + NetError.Friendly(err), "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
