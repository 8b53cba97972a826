/*
 * Browses a network share, connects to it with saved or typed credentials, and turns the user's
 * selection into copy tasks that a background engine runs. StartTransfer drives the flow. It
 * checks the selection and subdirectory, may switch to packing, and picks a transport from stored
 * speed results or falls back to SMB. It then resolves the target root, flattens folders through
 * ExpandDirTasks and hands the task list to BeginTransfer. The engine runs on its own thread and
 * sends progress and name-clash questions back through SafeUi and Invoke. Shared form state
 * (remotePath, transferring, paused, engine, the bulk clash choice) links these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Renci.SshNet;
namespace LanTransfer {
  public partial class MainForm : Form {

    /// <summary>
    /// Returns early when there is no device, its stored results are still current, or no transport
    /// could be built. Otherwise it measures each transport in turn, disposes it, saves all results
    /// under the device IP and refreshes the device rows.
    /// </summary>
    void AutoBench(Device d) {
      if (d == null) return;
      if (BenchStore.IsCurrent(d.Ip)) return;
      List<ITransport> ts = BuildTransports(d);
      if (ts.Count == 0) return;
      AppendLog("[测速] 后台自动体检链路…");
      // Runs on a background thread so the form stays usable while links are measured, and
      // IsBackground lets the app exit without waiting for it.
      new Thread(delegate() {
        List<BenchResult> rs = new List<BenchResult>();
        foreach (ITransport t in ts) {
          BenchResult r = Bench.Run(t, 8, 40, 4, AppendLog);
          rs.Add(r);
          // A transport that fails to dispose is ignored, so the remaining measurements and the
          // save still happen.
          try { t.Dispose(); } catch { }
        }
        BenchStore.Save(d.Ip, rs);
        // The rows belong to the UI, so the refresh goes through SafeUi rather than running on
        // this worker thread.
        SafeUi(delegate { LoadDeviceRows(); });
      }) { IsBackground = true }.Start();
    }

    void DisconnectSelected() {
      Device d = SelectedDevice();
      if (d == null) return;
      // A device with no remembered share passes an empty share name.
      NetUtil.Unmount(d.Ip, d.LastShare ?? "");
      // Sub-item 5 of the device row holds the connection state; only the first selected row is
      // updated.
      if (lvDev.SelectedItems.Count > 0) lvDev.SelectedItems[0].SubItems[5].Text = "已断开";
      UpdateMountLabel();
    }

    void LoadRemote(string path) {
      // Trailing backslashes are removed so the path splits cleanly below; a bare "\\" becomes ""
      // and is rejected.
      path = path.TrimEnd('\\');
      if (path == "" || !Directory.Exists(path)) {
        MessageBox.Show("目录不存在或未连接：\n" + path, "无法打开", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }
      // remotePath is updated before listing, so later actions use this folder even if enumeration
      // fails partway.
      remotePath = path;
      txtRemote.Text = path;
      lvRemote.BeginUpdate();
      lvRemote.Items.Clear();
      List<DirectoryInfo> dirs = new List<DirectoryInfo>();
      List<FileInfo> files = new List<FileInfo>();
      try {
        foreach (string entry in Directory.EnumerateFileSystemEntries(path)) {
          // Each entry is checked on its own, so one entry that vanishes or cannot be read is
          // skipped instead of aborting the listing.
          try {
            FileAttributes a = File.GetAttributes(entry);
            if ((a & FileAttributes.Directory) != 0) dirs.Add(new DirectoryInfo(entry));
            else files.Add(new FileInfo(entry));
          } catch { }
        }
      } catch (Exception ex) {
        // If enumeration itself fails, whatever was collected before the failure is still shown.
        MessageBox.Show("读取失败：\n" + ex.Message);
      }
      // Folders are listed first, then files, each sorted by name ignoring case.
      dirs.Sort(delegate(DirectoryInfo a, DirectoryInfo b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
      files.Sort(delegate(FileInfo a, FileInfo b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
      foreach (DirectoryInfo di in dirs) {
        ListViewItem it = new ListViewItem(di.Name);
        it.SubItems.Add("");
        it.ForeColor = Ui.PrimaryDark;
        // Tag holds the full path that OpenSelectedRemote reads back.
        it.Tag = di.FullName;
        lvRemote.Items.Add(it);
      }
      foreach (FileInfo fi in files) {
        ListViewItem it = new ListViewItem(fi.Name);
        // Reading Length can throw if the file disappeared, which leaves the size cell blank.
        try { it.SubItems.Add(Human(fi.Length)); } catch { it.SubItems.Add(""); }
        it.Tag = fi.FullName;
        lvRemote.Items.Add(it);
      }
      lvRemote.EndUpdate();
      Ui.FitLater(lvRemote);
      // 记住用户在设备上真正访问过的共享。
      string norm = path.TrimStart('\\');
      // For "\\host\docs\a" the trimmed path splits into ["host","docs","a"], so seg[0] is the
      // device key and seg[1] the share.
      string[] seg = norm.Split('\\');
      if (seg.Length >= 2) {
        Device dv = cfg.Find(seg[0]);
        // Saves and reloads rows only when the share actually changes, so browsing inside one
        // share does not rewrite the config.
        if (dv != null && dv.LastShare != seg[1]) { dv.LastShare = seg[1]; cfg.Save(); LoadDeviceRows(); }
        SelectDeviceByIp(seg[0]);
      }
    }

    void OpenSelectedRemote() {
      if (lvRemote.SelectedItems.Count == 0) return;
      string p = (string)lvRemote.SelectedItems[0].Tag;
      // Only folders open; a selected file does nothing.
      if (Directory.Exists(p)) LoadRemote(p);
    }

    void RemoteUp() {
      string cur = remotePath.TrimEnd('\\');
      // GetDirectoryName returns null for a share root such as "\\host\share", so Up stops there;
      // for "\\host\share\dir" it gives "\\host\share".
      string parent = Path.GetDirectoryName(cur);
      if (parent != null && Directory.Exists(parent)) LoadRemote(parent);
    }

    void MakeRemoteDir() {
      if (!Directory.Exists(remotePath)) { MessageBox.Show("请先进入一个远端目录"); return; }
      string nm = Prompt("新建文件夹", "文件夹名称：", "");
      string bad;
      // SafeLeafName returns an empty name and a reason when the name is rejected.
      nm = PathUtil.SafeLeafName(nm, out bad);
      if (nm.Length == 0) {
        // The empty-name reason is not shown, so a blank or cancelled prompt just returns.
        if (bad != "" && bad != "名称不能为空") MessageBox.Show(bad, "新建文件夹", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }
      try {
        Directory.CreateDirectory(Path.Combine(remotePath, nm));
        // Reloads the listing so the new folder appears.
        LoadRemote(remotePath);
      } catch (Exception ex) { MessageBox.Show("创建失败：\n" + ex.Message); }
    }

    bool EnsureMounted() {
      // Returns true only if the share in remotePath is, or becomes, connected. Non-UNC paths and
      // paths without a share segment return false at once.
      if (!remotePath.StartsWith(@"\\")) return false;
      string norm = remotePath.TrimStart('\\');
      string[] seg = norm.Split('\\');
      if (seg.Length < 2) return false;
      string ip = seg[0];
      string share = seg[1];
      if (NetUtil.IsMounted(ip, share)) return true;
      // 自动挂载
      Device d = cfg.Find(ip);
      string user = d == null ? "" : d.User;
      // Saved credentials are tried first through AutoMount; an unknown device tries with an empty
      // user.
      string pwd = Crypto.Plain(d);
      string err, used, real;
      bool denied;
      if (NetUtil.AutoMount(ip, share, user, pwd, out used, out err, out real, out denied, AppendLog)) {
        // AutoMount can connect under a different share name. remotePath, the text box and the
        // device's LastShare are then rebuilt from that name.
        if (!string.Equals(used, share, StringComparison.OrdinalIgnoreCase)) {
          share = used;
          remotePath = NetUtil.Unc(ip, share);
          txtRemote.Text = remotePath;
          if (d != null) { d.LastShare = used; cfg.Upsert(d); }
        }
        UpdateMountLabel();
        return true;
      }
      // When access is denied, the method returns false after a warning, without showing the
      // credential dialog.
      if (denied) {
        AppendLog("[挂载] " + err);
        MessageBox.Show(err, "只能读取，无法传输", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
      }
      AppendLog("[挂载] 自动连接失败：" + err);
      // 弹窗手动输入
      Form f = new Form();
      f.BackColor = Ui.Card;
      f.Text = "需要凭据";
      f.FormBorderStyle = FormBorderStyle.FixedDialog;
      f.StartPosition = FormStartPosition.CenterParent;
      f.ClientSize = new Size(420, 200);
      f.MaximizeBox = false; f.MinimizeBox = false;
      f.Font = this.Font;
      Label l1 = new Label(); l1.Text = "连接 " + NetUtil.Unc(ip, share) + " 需要账号密码（已自动尝试过默认方式）";
      l1.SetBounds(16, 14, 390, 20); f.Controls.Add(l1);
      Label l2 = new Label(); l2.Text = "用户名"; l2.SetBounds(16, 48, 70, 20); f.Controls.Add(l2);
      // The user name defaults to Administrator when none is saved.
      TextBox tu = new TextBox(); tu.SetBounds(92, 44, 300, 24); tu.Text = user == "" ? "Administrator" : user; f.Controls.Add(tu);
      Label l3 = new Label(); l3.Text = "密码"; l3.SetBounds(16, 84, 70, 20); f.Controls.Add(l3);
      TextBox tp = new TextBox(); tp.SetBounds(92, 80, 300, 24); tp.UseSystemPasswordChar = true; tp.Text = pwd; f.Controls.Add(tp);
      Label le = new Label(); le.ForeColor = Color.Firebrick; le.SetBounds(16, 108, 390, 34); le.Text = "请手动输入账号密码后重试"; f.Controls.Add(le);
      FlatButton bk = new FlatButton(); bk.Text = "连接"; bk.Kind = BtnKind.Primary; bk.SetBounds(230, 150, 76, 30); f.Controls.Add(bk);
      FlatButton bc = new FlatButton(); bc.Text = "取消"; bc.SetBounds(312, 150, 76, 30); f.Controls.Add(bc);
      // ok is set only by a successful connect in the button handler, so closing or cancelling the
      // dialog returns false.
      bool ok = false;
      bc.Click += delegate { f.Close(); };
      bk.Click += delegate {
        string er, rs;
        if (NetUtil.MountEx(ip, share, tu.Text.Trim(), tp.Text, out er, out rs, AppendLog)) {
          // A device is created for an unknown IP, so the typed credentials and share are kept for
          // next time.
          Device dd = d ?? new Device { Name = ip, Ip = ip };
          dd.User = tu.Text.Trim(); dd.Pwd = tp.Text; dd.LastShare = rs;
          cfg.Upsert(dd); LoadDeviceRows(); ok = true; f.Close();
        } else le.Text = er;
      };
      DlgScale(f);
      f.ShowDialog(this);
      if (ok) UpdateMountLabel();
      return ok;
    }

    string TargetRoot() {
      // Returns null after showing a message whenever the caller must abort. Otherwise it returns
      // remotePath, or remotePath joined with the checked subdirectory after creating it.
      if (!remotePath.StartsWith(@"\\") || !Directory.Exists(remotePath)) {
        MessageBox.Show("请先在右侧连接设备并进入目标目录", "缺少目标", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return null;
      }
      string sub = txtSubdir.Text.Trim();
      string err;
      sub = PathUtil.NormalizeRelative(sub, out err);
      if (err != "") {
        MessageBox.Show("目标子目录不合法：\n" + err, "目标子目录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return null;
      }
      string root = remotePath;
      if (sub != "") {
        root = Path.Combine(remotePath, sub);
        try { Directory.CreateDirectory(root); }
        catch (Exception ex) { MessageBox.Show("无法创建目标子目录：\n" + ex.Message); return null; }
      }
      return root;
    }

    // 把整个目录递归展开成"一堆文件任务"，保持原层级。注意：永不跟随符号链接/连接点。
    static string JoinRel(string a, string b) {
      // Gives forward-slash paths without outer slashes; for example, JoinRel("a\\b\\", "/c.txt")
      // gives "a/b/c.txt", and null parts count as empty.
      a = (a ?? "").Replace('\\', '/').Trim('/');
      b = (b ?? "").Replace('\\', '/').Trim('/');
      if (a == "") return b;
      if (b == "") return a;
      return a + "/" + b;
    }
    List<CopyTask> ExpandDirTasks(string root, string target, string sub, ITransport use, int streams, ref long bytes, ref int files) {
      // Walks depth-first with an explicit stack. Each folder gets a matching remote folder
      // through the transport, and each file becomes one task. bytes and files are added to, not
      // reset.
      List<CopyTask> tasks = new List<CopyTask>();
      // Throws before any remote folder is created when no transport is given.
      if (use == null) throw new Exception("没有可用的传输协议");
      if (PathUtil.IsReparsePoint(root)) return tasks;
      // 建顶层：target -> target\sub（如果有 sub）。后续子目录就在 target\sub 的深层。
      if (sub != "") use.MkDir(sub);
      Stack<string> stack = new Stack<string>();
      stack.Push(root);
      while (stack.Count > 0) {
        string cur = stack.Pop();
        try { if (PathUtil.IsReparsePoint(cur)) continue; } catch { continue; }
        // With root "C:\\src", cur "C:\\src\\a\\b" gives rel "a\\b", and sub "out/src" makes
        // dstRel "out/src/a/b"; the root itself gives rel "", so dstRel equals sub.
        string rel = cur.Length > root.Length ? cur.Substring(root.Length).TrimStart('\\', '/') : "";
        string dstRel = JoinRel(sub, rel);       // 相对 target 的子路径
        if (dstRel != "") use.MkDir(dstRel);
        // 文件
        foreach (string f in Directory.EnumerateFiles(cur)) {
          if (PathUtil.IsReparsePoint(f)) continue;
          FileInfo fi = new FileInfo(f);
          string relName = JoinRel(rel, fi.Name);
          CopyTask t = new CopyTask();
          // DstFile is the backslash path under target; when target is empty it falls back to the
          // source path.
          t.Src = f; t.Dst = target; t.DstFile = string.IsNullOrEmpty(target) ? f : Path.Combine(target, relName.Replace('/', '\\'));
          t.Size = fi.Length; t.Files = 1; t.IsDir = false;
          // Rel is relative to the target and includes sub, so each task carries its full remote
          // subpath.
          t.T = use; t.Rel = JoinRel(sub, relName); t.Streams = streams;
          tasks.Add(t);
          bytes += fi.Length;
          files += 1;
        }
        // 下钻
        foreach (string sub2 in Directory.EnumerateDirectories(cur)) {
          // Folders whose attributes show a reparse point, or cannot be read, are not pushed, so
          // links are never followed.
          try { FileAttributes a = File.GetAttributes(sub2); if ((a & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
          stack.Push(sub2);
        }
      }
      return tasks;
    }

    ConflictAction AskConflictUi(string rel, long size) {
      // Runs on the engine thread and returns a remembered "apply to all" choice without asking
      // again.
      if (bulkConflictSet) return bulkConflict;
      if (this.IsDisposed) return ConflictAction.Skip;
      // Invoke blocks this thread until the dialog closes on the UI thread; a disposed form or a
      // failed Invoke yields Skip.
      try { return (ConflictAction)this.Invoke(new Func<string, long, ConflictAction>(AskConflictDialog), rel, size); }
      catch { return ConflictAction.Skip; }
    }

    // 在 UI 线程上弹窗：覆盖 / 跳过 / 重命名 + "本次传输剩余文件都这样处理"复选框。
    ConflictAction AskConflictDialog(string rel, long size) {
      // Skip is the answer when the dialog is closed without pressing a button.
      ConflictAction result = ConflictAction.Skip;
      using (Form f = new Form()) {
        f.Text = "目标已有同名文件"; f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false; f.MinimizeBox = false; f.StartPosition = FormStartPosition.CenterParent;
        f.BackColor = Ui.Card; f.Font = this.Font;
        f.ClientSize = new Size(470, 176);
        Label lb = new Label(); lb.Text = "目标端已存在：\n" + rel + "\n大小 " + Human(size) + "。要怎么处理？";
        lb.SetBounds(16, 12, 438, 62); f.Controls.Add(lb);
        CheckBox cb = new CheckBox(); cb.Text = "本次传输剩余文件都这样处理";
        cb.SetBounds(16, 82, 300, 24); f.Controls.Add(cb);
        FlatButton b1 = new FlatButton(); b1.Text = "覆盖"; b1.Kind = BtnKind.Primary; b1.SetBounds(118, 124, 96, 32); f.Controls.Add(b1);
        FlatButton b2 = new FlatButton(); b2.Text = "跳过"; b2.Kind = BtnKind.Secondary; b2.SetBounds(224, 124, 96, 32); f.Controls.Add(b2);
        FlatButton b3 = new FlatButton(); b3.Text = "重命名"; b3.Kind = BtnKind.Secondary; b3.SetBounds(330, 124, 96, 32); f.Controls.Add(b3);
        b1.Click += delegate { result = ConflictAction.Overwrite; f.Close(); };
        b2.Click += delegate { result = ConflictAction.Skip; f.Close(); };
        b3.Click += delegate { result = ConflictAction.Rename; f.Close(); };
        DlgScale(f);
        f.ShowDialog(this);
        // The ticked box stores the choice for the rest of this run; BeginTransfer clears it for
        // the next run.
        if (cb.Checked) { bulkConflict = result; bulkConflictSet = true; }
      }
      return result;
    }

    // 一次 all-in 传输：连接 → 递归展开（把文件夹摊平成单文件任务）→ 并发引擎 → 完成输出报告。
    void StartTransfer() {
      // Guards against starting a second run while one is active.
      if (transferring) return;
      if (selectedItems.Count == 0) { MessageBox.Show("请先在左侧选择要传输的文件或文件夹"); return; }
      Device dv = DeviceForRemote();
      List<ITransport> pool = BuildTransports(dv);
      if (pool.Count == 0) { MessageBox.Show("目标路径没有匹配到已保存的设备，或该设备没有启用任何传输协议。\n请先添加/选择设备，并确认目标目录属于它。", "目标设备不可用", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
      string err;
      // subStartCheck is the checked subdirectory, later used for MkDir and each task's Rel.
      string subStartCheck = PathUtil.NormalizeRelative(txtSubdir.Text, out err);
      if (err != "") { MessageBox.Show("目标子目录不合法：\n" + err, "目标子目录", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

      // 一进来就扫总体积 --- 用来决定 "要不要建议打包"
      bool anyDir = false;
      long quickBytes = 0;
      int quickFiles = 0;
      // Only plainly selected files are counted; a selected folder only sets anyDir, so its
      // contents do not affect the packing advice.
      foreach (string s in selectedItems) {
        if (Directory.Exists(s)) anyDir = true;
        else { quickBytes += new FileInfo(s).Length; quickFiles++; }
      }
      // 文件数量多，而且平均很小，才建议先打包。
      bool manySmall = quickFiles >= 20 && quickBytes / Math.Max(1, quickFiles) < 8 * 1024 * 1024;
      if (manySmall) {
        DialogResult ans = MessageBox.Show(
          "检测到 " + quickFiles + " 个小文件（平均 " + Human(quickBytes / Math.Max(1, quickFiles)) + "），逐个传输会产生大量往返，通常明显更慢。\n" +
          "建议先打包成一个压缩包再传输。\n\n" +
          "当前打包格式：" + (rbTar.Checked ? "tar" : rbZip.Checked ? "zip" : "未选择（选\"是\"后会请你先选）") + "\n\n" +
          "是＝打包后传输；否＝仍逐个传输。",
          "传输建议", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (ans == DialogResult.Cancel) return;            // 用户想回去再看看
        // Yes hands over to packing instead of transferring, Cancel aborts, and No continues file
        // by file.
        if (ans == DialogResult.Yes) { DoPack(true); return; }
      }
      // 协议按当前设备测出的速度选；有目录且未启用 NativeDir 时固定走 SMB。
      string proto = "SMB";
      // Stored speed results are used only with a known device and when no folder is selected or
      // NativeDir is on.
      if (dv != null && pool.Count > 0 && (!anyDir || cfg.NativeDir)) {
        string best = BenchStore.BestProtocol(dv.Ip, pool, manySmall);
        if (!string.IsNullOrEmpty(best)) proto = best;
      }
      ITransport use = null;
      foreach (ITransport x in pool) if (x.Name == proto) { use = x; break; }
      // If the chosen name is not in the pool, the first transport is used, and named as used.
      if (use == null && pool.Count > 0) { use = pool[0]; proto = use.Name; }
      if (use == null) { MessageBox.Show("没有可用的传输协议，传输已取消。", "协议不可用", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
      if (anyDir && !cfg.NativeDir) proto = "SMB";
      List<CopyTask> joined = new List<CopyTask>();
      int parallelStreams = 1;
      // An unreadable stream count keeps one stream.
      try { parallelStreams = int.Parse(cbStreams.SelectedItem.ToString()); } catch { }
      bool usingSmb = use is SmbTransport || (anyDir && !cfg.NativeDir);
      string tgt;              // 展开后的最终目标根
      if (usingSmb) {
        // 校验目标共享是否可写 --- 只读共享不拦一下的话会传到一半才报错
        if (!EnsureMounted()) { MessageBox.Show("共享未连接，传输已取消"); return; }
        string why;
        // Write access is checked before any task is built, so a read-only share is reported at
        // once.
        if (!NetUtil.ProbeWrite(remotePath, out why)) {
          MessageBox.Show("目标共享为只读，或当前账号没有写入权限：\n" + why, "无写入权限", MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return;
        }
        tgt = TargetRoot();    // 内部已经 CreateDirectory 过目标子目录
        if (tgt == null) return;
        if (proto != "SMB") proto = "SMB";
        use = null;
        // Switches to the pool's SMB transport; if the pool has none, use becomes null and is
        // caught below.
        foreach (ITransport x in pool) if (x.Name == "SMB") { use = x; break; }
      } else {
        // 非 SMB 协议：先连接并创建目标子目录，失败则回退 SMB
        try {
          // Any failure to connect or create the subdirectory falls back to SMB.
          use.Connect();
          if (subStartCheck != "") use.MkDir(subStartCheck);
        } catch (Exception ex) {
          AppendLog("[协议] " + proto + " 不可用（" + ex.Message + "），回退 SMB");
          proto = "SMB";
          tgt = TargetRoot();
          if (tgt == null) return;
          if (!EnsureMounted()) { MessageBox.Show("共享未连接，传输已取消"); return; }
          use = null;
          foreach (ITransport x in pool) if (x.Name == "SMB") { use = x; break; }
        }
      }
      // For SMB the target is the share path plus subdirectory. Other transports get remotePath
      // and carry the subdirectory in each task's Rel.
      if (use is SmbTransport || (anyDir && !cfg.NativeDir)) {
        tgt = TargetRoot();
        if (tgt == null) return;
      } else tgt = remotePath ?? "";
      if (use == null) {
        MessageBox.Show("当前设备没有可用的 SMB 通道，无法完成这次目录传输。\n请先连接共享，或在设备设置里启用 SMB。", "没有传输通道", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }
      foreach (string p in selectedItems) {
        // With NativeDir, each folder is flattened under the subdirectory joined with the folder's
        // RootName.
        if (Directory.Exists(p) && cfg.NativeDir) {
          // 把目录展开成单文件任务
          try {
            long bytes = 0; int fc = 0;
            string sub2 = JoinRel(subStartCheck, PathUtil.RootName(p));
            List<CopyTask> ts = ExpandDirTasks(p, tgt, sub2, use, parallelStreams, ref bytes, ref fc);
            joined.AddRange(ts);
          } catch (Exception ex) {
            MessageBox.Show("展开目录失败：\n" + ex.Message, "目录传输", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
          }
          continue;
        }
        CopyTask t = new CopyTask();
        t.Src = p;
        t.Dst = tgt;
        if (Directory.Exists(p)) {
          // 文件夹：整体作为一个目录任务，dst = tgt\目录名
          long fsz; int fcount; int subdc;
          // Without NativeDir, a folder stays one directory task whose size and file count come
          // from SizeScan.
          SizeScan.Scan(p, out fsz, out fcount, out subdc);
          t.Size = fsz; t.Files = fcount; t.IsDir = true;
          t.Dst = Path.Combine(tgt, PathUtil.RootName(p));
          t.DstFile = t.Dst;
        } else {
          t.Size = new FileInfo(p).Length; t.Files = 1; t.IsDir = false;
          t.DstFile = Path.Combine(tgt, Path.GetFileName(p));
          // Rel uses forward slashes, like the paths from ExpandDirTasks.
          t.T = use; t.Rel = (subStartCheck.Length == 0 ? Path.GetFileName(p) : subStartCheck + "/" + Path.GetFileName(p));
          t.Streams = parallelStreams;
        }
        joined.Add(t);
      }
      cfg.Threads = int.Parse(cbThreads.SelectedItem.ToString());
      // This happens when the selected folders held no files, even though their remote folders
      // were already created.
      if (joined.Count == 0) {
        MessageBox.Show("目标目录已创建，但选中的目录里没有文件需要传输。", "没有文件", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      cfg.Save();
      AppendLog("[协议] 本次使用 " + proto + (parallelStreams > 1 ? "，并行流 " + parallelStreams : ""));
      if (pool.Count > 1 && !anyDir) AppendLog("[协议] 失败自动换协议已启用，候选：" + pool.Count + " 个（按实测速度降序）");
      lblStatus.Text = "传输中…（" + proto + "）";
      // The pool and device IP are passed so the engine can switch protocol if one fails.
      BeginTransfer(joined, pool, dv == null ? null : dv.Ip, manySmall);
    }

    // 从 \\host\share\... 找到对应设备；本地路径回退使用当前选中的设备。
    Device DeviceForRemote() {
      string host, share;
      // A UNC target must match a saved device IP, ignoring case, or null is returned; only a
      // non-UNC path falls back to the selected device.
      if (TryParseUnc(remotePath, out host, out share)) {
        foreach (Device d in cfg.Devices)
          if (string.Equals(d.Ip, host, StringComparison.OrdinalIgnoreCase)) return d;
        return null;
      }
      return SelectedDevice();
    }

    static bool TryParseUnc(string path, out string host, out string share) {
      host = ""; share = "";
      if (string.IsNullOrEmpty(path) || !path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
      string tail = path.TrimStart('\\');
      // Empty segments are dropped, so doubled backslashes still parse; "\\host" alone has one
      // segment and fails.
      string[] seg = tail.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
      if (seg.Length < 2) return false;
      host = seg[0];
      share = seg[1];
      return host.Length > 0 && share.Length > 0;
    }

    // 在设备列表里按 IP 选中一行、让用户看得见"目标设备是谁"。
    void SelectDeviceByIp(string ip) {
      if (lvDev == null || string.IsNullOrEmpty(ip)) return;
      foreach (ListViewItem it in lvDev.Items) {
        Device d = it.Tag as Device;
        if (d != null && string.Equals(d.Ip, ip, StringComparison.OrdinalIgnoreCase)) {
          // Only the first matching row is selected; scrolling errors are ignored.
          if (!it.Selected) it.Selected = true;
          it.Focused = true;
          try { it.EnsureVisible(); } catch { }
          break;
        }
      }
    }

    // 开始执行一批传输任务：更新界面状态，在后台线程运行引擎，不弹任何对话框。
    // pool/host/manySmall 交给引擎；单参数版本不提供候选协议。
    void BeginTransfer(List<CopyTask> tasks) { BeginTransfer(tasks, null, null, false); }
    void BeginTransfer(List<CopyTask> tasks, List<ITransport> pool, string host, bool manySmall) {
      transferring = true;
      // Clears the previous run's "apply to all" choice.
      bulkConflictSet = false;
      btnStart.Enabled = false; btnStop.Enabled = true;
      // Pause is disabled whenever any task is a whole-folder task.
      btnPause.Enabled = !tasks.Exists(delegate(CopyTask t) { return t.IsDir; });   // 文件夹任务不支持暂停
      btnPause.Text = "暂停"; paused = false;
      btnPackOnly.Enabled = false;
      pb.Value = 0; lblPct.Text = "0.0%"; lblStatus.Text = "传输中…";
      try { TaskbarProgress.Set(this.Handle, 0); } catch { }
      long tot = 0;
      foreach (CopyTask t in tasks) tot += t.Size;
      AppendLog(string.Format("=== 开始传输 {0} 个任务，共 {1}，线程 {2} ===", tasks.Count, Human(tot), cbThreads.SelectedItem));
      DateTime t0 = DateTime.Now;
      CopyEngine eng = new CopyEngine();
      eng.Tasks = tasks;
      eng.Threads = int.Parse(cbThreads.SelectedItem.ToString());
      eng.Retry = cfg.Retry; eng.WaitSec = cfg.WaitSec;
      eng.Log = AppendLog;
      eng.Pool = pool;                 // 协议搬家候选链路
      eng.Host = host;
      eng.ManySmall = manySmall;       // 这批任务是否为大量小文件
      eng.ConflictMode = cfg.Conflict;
      eng.SpeedKBps = cfg.SpeedKBps;
      // The engine calls this from its own thread; AskConflictUi moves it to the UI.
      eng.OnConflict = AskConflictUi;
      eng.OnProgress = delegate(ProgressInfo pi) { SafeUi(delegate { ShowProgress(pi); }); };
      // Kept so StopTransfer and TogglePause can reach the running engine.
      engine = eng;
      new Thread(delegate() {
        TransferResult res;
        try { res = eng.Run(); }
        catch (Exception ex) { res = new TransferResult { Ok = false, Error = ex.Message }; }
        SafeUi(delegate { FinishTransfer(res, t0); });
      }) { IsBackground = true }.Start();
    }

    void StopTransfer() {
      // 打包途中点停止 → 请求打包取消。
      if (packing && !transferring) { packCancel = true; lblStatus.Text = "正在停止打包…"; AppendLog("用户请求停止打包。已生成的临时文件会在取消后清理。"); return; }
      if (engine != null) {
        // Pause is cleared first so a paused engine can reach its stop point.
        paused = false; FlowControl.Paused = false; btnPause.Text = "暂停";   // 保证停止不被暂停状态卡住
        engine.Stop(); lblStatus.Text = "正在停止…"; AppendLog("用户请求停止。已完成的文件保留，再点“开始传输”会自动续传。");
      } else if (packing) { packCancel = true; lblStatus.Text = "正在停止打包…"; }
    }

    // 暂停/继续：交给引擎处理，不结束传输线程。
    void TogglePause() {
      // Does nothing unless a transfer is running.
      if (engine == null || !transferring) return;
      paused = !paused;
      engine.Pause(paused);
      btnPause.Text = paused ? "继续" : "暂停";
      lblStatus.Text = paused ? "已暂停（点“继续”恢复）" : "传输中…";
      // The taskbar shows a paused state at the current percentage, or normal progress when
      // resumed.
      if (paused) TaskbarProgress.Paused(this.Handle, pb.Value);
      else TaskbarProgress.Set(this.Handle, pb.Value);
      AppendLog(paused ? "用户暂停传输。" : "用户继续传输。");
    }
  }
}
