/*
 * Finds hosts on the local IPv4 subnet and connects to, checks and disconnects Windows shares. A
 * scan builds its host list from the first usable local address and its mask. 48 background
 * threads then take host indexes from a shared counter under a lock, probe each host with timed
 * TCP connects, and add responsive hosts to a list guarded by the same lock. Mounting goes through
 * WNetAddConnection2 and recovers from credential conflict 1219 by dropping older sessions to the
 * host. AutoMount adds credential fallbacks and a real write test on top of MountEx, and several
 * helpers parse the text output of the `net` and `nbtstat` commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace LanTransfer
{
    // TCP connect probe for well-known ports (445 SMB, 22 SSH, etc.)
    public class HostProbe
    {
        /// <summary>
        /// Address that answered on at least one probed port when the object is built by
        /// ScanSubnet.
        /// </summary>
        public string Ip;
        // port -> reachable
        public Dictionary<int, bool> Ports = new Dictionary<int, bool>();
    }

    public static class PortProbe
    {
        /// <summary>
        /// ProbeAll tries these ports one after another, so a silent host costs up to five
        /// timeouts: at 700 ms that is 3.5 s per host.
        /// </summary>
        public static readonly int[] WellKnownPorts = new int[] { 445, 21, 22, 80, 443 };

        /// <summary>
        /// Each port gets one map entry, true only if a TCP handshake completed within timeoutMs.
        /// </summary>
        public static Dictionary<int, bool> ProbeAll(string ip, int timeoutMs)
        {
            Dictionary<int, bool> map = new Dictionary<int, bool>();
            foreach (int port in WellKnownPorts)
            {
                map[port] = ProbeOne(ip, port, timeoutMs);
            }

            return map;
        }

        public static bool ProbeOne(string ip, int port, int timeoutMs)
        {
            // A colon in the string selects an IPv6 socket and anything else gets IPv4. A null ip
            // falls through to IPv4, and the exception BeginConnect then throws is caught by the
            // outer catch, which returns false.
            AddressFamily af = ip != null && ip.IndexOf(':') >= 0
                ? AddressFamily.InterNetworkV6
                : AddressFamily.InterNetwork;

            Socket sock = null;
            IAsyncResult ar = null;
            try
            {
                sock = new Socket(af, SocketType.Stream, ProtocolType.Tcp);
                sock.Blocking = true;
                // BeginConnect followed by a timed WaitOne bounds the connect time, which a plain
                // blocking Connect cannot do. If the wait expires the method returns false, and
                // the finally block closes the socket, which ends the pending attempt.
                ar = sock.BeginConnect(ip, port, null, null);
                bool ok = ar.AsyncWaitHandle.WaitOne(timeoutMs, false);
                if (!ok)
                {
                    return false;
                }

                try
                {
                    // The wait handle is also signalled when a connect fails, for example when it
                    // is refused. EndConnect throws in that case, so true is returned only for a
                    // completed handshake.
                    sock.EndConnect(ar);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                // Cleanup runs on every path, early returns included, and close errors are
                // swallowed so they cannot replace the probe result.
                if (ar != null)
                {
                    try { ar.AsyncWaitHandle.Close(); } catch { }
                }

                if (sock != null)
                {
                    try { sock.Close(); } catch { }
                }
            }
        }

        // crude label from open ports: guesses what the device is
        public static string Kind(Dictionary<int, bool> ports)
        {
            // A null map gives the same unknown label as a map with no open ports. Ports missing
            // from the map count as closed because each test is guarded by ContainsKey.
            if (ports == null)
            {
                return "未知";
            }

            // The first match in this fixed priority wins: 445, then 22, then 21, then 80 or 443.
            // A host with both 22 and 445 open is therefore labelled as SMB.
            if (ports.ContainsKey(445) && ports[445])
            {
                return "Windows/SMB";
            }

            if (ports.ContainsKey(22) && ports[22])
            {
                return "Linux/SSH";
            }

            if (ports.ContainsKey(21) && ports[21])
            {
                return "FTP";
            }

            if ((ports.ContainsKey(80) && ports[80]) || (ports.ContainsKey(443) && ports[443]))
            {
                return "Web/路由器";
            }

            return "未知";
        }

        /// <summary>
        /// Joins the open port numbers with "/" in the dictionary's enumeration order. It returns
        /// an empty string when nothing is open or the map is null.
        /// </summary>
        public static string OpenPortsText(Dictionary<int, bool> ports)
        {
            if (ports == null)
            {
                return "";
            }

            List<string> open = new List<string>();
            foreach (KeyValuePair<int, bool> kv in ports)
            {
                if (kv.Value)
                {
                    open.Add(kv.Key.ToString());
                }
            }

            return string.Join("/", open.ToArray());
        }

        // scan of the local subnet by probing all well-known ports
        public static List<HostProbe> ScanSubnet(Action<int, int> progress)
        {
            // Same scan with no cancellation check.
            return ScanSubnet(progress, null);
        }

        /// <summary>
        /// The index counter and the result list are shared by all workers and guarded by locker,
        /// while hosts is only read once the workers start.
        /// </summary>
        public static List<HostProbe> ScanSubnet(Action<int, int> progress, Func<bool> cancel)
        {
            string mask;
            string ip = NetUtil.LocalIpv4(out mask);
            List<string> hosts = NetUtil.SubnetHosts(ip, mask);
            List<HostProbe> res = new List<HostProbe>();
            object locker = new object();
            int index = 0;
            int total = hosts.Count;
            List<Thread> threads = new List<Thread>();
            // With 48 workers a /24 subnet of 253 candidates needs about six rounds per thread.
            // That is roughly 21 s in the worst case when every host is silent on all five ports.
            for (int w = 0; w < 48; w++)
            {
                Thread t = new Thread(delegate ()
                {
                    while (true)
                    {
                        // Cancellation is checked before each host, so after cancel a worker stops
                        // as soon as its current ProbeAll finishes.
                        if (cancel != null && cancel())
                        {
                            return;
                        }

                        int i;
                        // Incrementing under the lock gives each index to exactly one thread. Once
                        // the counter passes the end, every worker that draws an index exits.
                        lock (locker)
                        {
                            i = index++;
                        }

                        if (i >= hosts.Count)
                        {
                            return;
                        }

                        try
                        {
                            Dictionary<int, bool> map = ProbeAll(hosts[i], 700);
                            bool any = false;
                            foreach (KeyValuePair<int, bool> kv in map)
                            {
                                if (kv.Value)
                                {
                                    any = true;
                                    break;
                                }
                            }

                            // Hosts with no open port are left out of the result.
                            if (any)
                            {
                                HostProbe hp = new HostProbe();
                                hp.Ip = hosts[i];
                                hp.Ports = map;
                                lock (locker)
                                {
                                    res.Add(hp);
                                }
                            }
                        }
                        catch
                        {
                        }

                        if (progress != null)
                        {
                            // Progress fires only on every 16th index and runs on a worker thread,
                            // so calls can arrive out of order and a Windows Forms handler must
                            // marshal to the UI thread.
                            if (i % 16 == 0)
                            {
                                progress(i, total);
                            }
                        }
                    }
                });
                t.IsBackground = true;
                threads.Add(t);
                t.Start();
            }

            // All workers must finish before the list is read. Its order follows probe completion,
            // not address order.
            foreach (Thread t2 in threads)
            {
                t2.Join();
            }

            // After a cancel the final (total, total) progress call is skipped, so callers never
            // see 100% for a stopped scan.
            if (cancel != null && cancel())
            {
                // partial result ok
                return res;
            }

            if (progress != null)
            {
                progress(total, total);
            }

            return res;
        }
    }

    public static class NetUtil
    {
        const int RESOURCETYPE_DISK = 1;
        /// <summary>
        /// A temporary connection is not remembered for restoration at the next logon.
        /// </summary>
        const int CONNECT_TEMPORARY = 4;
        /// <summary>
        /// Windows returns this code when a session to the same server already exists under
        /// different credentials.
        /// </summary>
        const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

        /// <summary>
        /// Field order and Unicode marshalling must match the native NETRESOURCE structure that the
        /// Unicode mpr.dll entry points expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetAddConnection2(ref NETRESOURCE lpNetResource, string lpPassword, string lpUsername, int dwFlags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);

        public static string Unc(string ip, string share)
        {
            return "\\\\" + ip + "\\" + share;
        }

        /// <summary>
        /// Checks, without regard to case, whether the UNC appears in the text listing of `net
        /// use`. A failed command counts as not mounted.
        /// </summary>
        public static bool IsMounted(string ip, string share)
        {
            if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(share))
            {
                return false;
            }

            ProcResult r = Cmd.Run("net", "use", 20);
            if (r.Code != 0)
            {
                return false;
            }

            return r.Out.ToLower().Contains(Unc(ip, share).ToLower());
        }

        // credential probe outcome (no UI so it can run off the UI thread)
        public static bool Mount(string ip, string share, string user, string pwd, out string msg, Action<string> log)
        {
            // The share name actually used is discarded here. Callers that need the name with the
            // "$" dropped must call MountEx.
            string used;
            return MountEx(ip, share, user, pwd, out msg, out used, log);
        }

        // one-shot API connect; returns win error code, 0 = ok
        static int ConnectShare(string ip, string share, string user, string pwd)
        {
            NETRESOURCE nr = new NETRESOURCE();
            nr.dwType = RESOURCETYPE_DISK;
            nr.lpRemoteName = Unc(ip, share);
            // With no user, the password is null unless one was given, and a null password asks
            // Windows for default credentials. With a user, a null password becomes "", so an
            // explicit empty password is sent; Guest with "" relies on this.
            string p = string.IsNullOrEmpty(user) ? (string.IsNullOrEmpty(pwd) ? null : pwd) : (pwd ?? "");
            // A null user name makes Windows use the current logon identity.
            string u = string.IsNullOrEmpty(user) ? null : user;
            try { return WNetAddConnection2(ref nr, p, u, CONNECT_TEMPORARY); }
            // Without mpr.dll (not Windows) a share that this machine reaches as a folder counts
            // as connected; any other is reported as not supported (50).
            catch (DllNotFoundException) { return Directory.Exists(nr.lpRemoteName) ? 0 : 50; }
        }

        static void DisconnectShare(string ip, string share)
        {
            try
            {
                // Force is set so the connection is dropped even with open files. The return code
                // is ignored and exceptions are swallowed.
                WNetCancelConnection2(Unc(ip, share), 0, true);
            }
            catch
            {
            }
        }

        public static bool MountEx(string ip, string share, string user, string pwd, out string msg, out string usedShare, Action<string> log)
        {
            // Stays equal to the requested share unless the fallback to the name without "$"
            // succeeds.
            usedShare = share;
            // A share already listed by `net use` is reported as connected without calling the API
            // again.
            if (IsMounted(ip, share))
            {
                msg = "已连接";
                return true;
            }

            Func<string, int> attempt = delegate (string sh)
            {
                return ConnectShare(ip, sh, user, pwd);
            };
            int code = attempt(share);
            // Recovery from error 1219 escalates in two steps, each followed by one retry. First
            // only this UNC is cancelled, then all connections to the host are deleted with `net
            // use \\ip /delete`.
            if (code == ERROR_SESSION_CREDENTIAL_CONFLICT)
            {
                if (log != null) log("检测到已有其它凭据连接（1219），清理旧连接后重试");
                DisconnectShare(ip, share);
                code = attempt(share);
                if (code == ERROR_SESSION_CREDENTIAL_CONFLICT)
                {
                    Cmd.Run("net", "use \\\\" + ip + " /delete /y", 25);
                    code = attempt(share);
                }
            }

            // For names ending in "$" the plain name is tried next: "D$" fails, so "D" is tried.
            // This happens if `net view` lists "D", or returns nothing, which is read as a listing
            // that could not be obtained. TrimEnd removes every trailing "$", so a share named
            // just "$" yields "" and is skipped.
            if (code != 0 && share.EndsWith("$"))
            {
                string alt = share.TrimEnd('$');
                List<string> shares = Shares(ip);
                bool listed = shares.Exists(delegate (string s) { return string.Equals(s, alt, StringComparison.OrdinalIgnoreCase); });
                if (alt != "" && (listed || shares.Count == 0))
                {
                    if (log != null) log(listed ? "共享 " + share + " 不可用，自动改用同名共享 " + alt : "共享 " + share + " 挂载失败，试一次同名共享 " + alt);
                    int code2 = attempt(alt);
                    if (code2 == 0)
                    {
                        usedShare = alt;
                        msg = "已连接";
                        return true;
                    }

                    // If the plain name also fails, its error code replaces the original one, so
                    // the message describes the last attempt.
                    code = code2;
                }
            }

            // The message is the system text for the Win32 code with the number appended.
            // AutoMount and NetError look for codes in this text.
            msg = code == 0 ? "已连接" : new Win32Exception(code).Message + "（错误 " + code + "）";
            return code == 0;
        }

        /// <summary>
        /// Only lines after the first dashed separator of `net view` are read. The first token of
        /// each line with at least two columns is taken as a share name. A failing command returns
        /// an empty list.
        /// </summary>
        public static List<string> Shares(string ip)
        {
            List<string> list = new List<string>();
            ProcResult r = Cmd.Run("net", "view \\\\" + ip, 25);
            if (r.Code != 0)
            {
                return list;
            }

            bool start = false;
            foreach (string line in r.Out.Split('\n'))
            {
                if (line.Contains("----"))
                {
                    start = true;
                    continue;
                }

                if (start)
                {
                    string t = line.Trim();
                    if (t == "")
                    {
                        continue;
                    }

                    string[] cols = t.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (cols.Length >= 2)
                    {
                        list.Add(cols[0]);
                    }
                }
            }

            return list;
        }

        // real write probe: actually create + write a temp file on the target so we catch
        // read-only shares and wrong identity, not just access denied on listing
        public static bool ProbeWrite(string uncRoot, out string msg)
        {
            // Success needs all four steps to work: create a folder, write a file, delete the
            // file, delete the folder. A share that allows creating but not deleting therefore
            // fails.
            msg = "";
            if (string.IsNullOrEmpty(uncRoot))
            {
                msg = "目标路径为空";
                return false;
            }

            // Eight random hex characters keep concurrent probes on the same share from colliding.
            string p = Path.Combine(uncRoot, ".lt_probe_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(p);
                string f = Path.Combine(p, "p.bin");
                File.WriteAllBytes(f, new byte[] { 1 });
                File.Delete(f);
                Directory.Delete(p);
                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    // A recursive delete tidies up whatever part of the probe folder was created
                    // before the failure.
                    if (Directory.Exists(p)) Directory.Delete(p, true);
                }
                catch
                {
                }

                msg = NetError.Friendly(ex.Message);
                return false;
            }
        }

        // credential fallbacks when default mount fails.
        // 顺序：已保存凭据 -> 当前 Windows 登录身份 -> Guest（各试一次）
        // tries: given creds (if any) -> current Windows identity -> Guest; each with write probe
        public static bool AutoMount(string ip, string share, string user, string pwd, out string usedShare, out string msg, out string lastTry, out bool readOnly, Action<string> log)
        {
            usedShare = share;
            msg = "";
            lastTry = "";
            readOnly = false;

            // Three parallel lists share one index: display name, user and password. The saved
            // credentials are added only when user or pwd is non-empty, so there are two or three
            // candidates.
            List<string> lu = new List<string>();
            List<string> lp = new List<string>();
            List<string> ln = new List<string>();
            bool hasGiven = !string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(pwd);
            if (hasGiven)
            {
                ln.Add("已保存凭据");
                lu.Add(user);
                lp.Add(pwd);
            }

            ln.Add("当前 Windows 登录身份"); lu.Add(""); lp.Add("");
            ln.Add("Guest 空密码"); lu.Add("Guest"); lp.Add("");

            // The first candidate that connects but cannot write is remembered by index, share and
            // write error. If no candidate turns out writable, that read-only connection is
            // restored at the end.
            string firstF = "", firstTried = "";
            int firstIdx = -1;
            for (int i = 0; i < ln.Count; i++)
            {
                string fmsg, usedSh;
                // Each candidate is mounted and then write-probed. The first writable one returns
                // at once, and success with the first candidate is not logged.
                if (MountEx(ip, share, lu[i], lp[i], out fmsg, out usedSh, log))
                {
                    string wmsg;
                    if (ProbeWrite(Unc(ip, usedSh), out wmsg))
                    {
                        usedShare = usedSh;
                        msg = fmsg;
                        if (i > 0 && log != null) log("[凭据] 用「" + ln[i] + "」连接成功（可写）");
                        return true;
                    }

                    if (log != null) log("[凭据] 「" + ln[i] + "」能连上但只读：" + wmsg);
                    if (firstIdx < 0)
                    {
                        firstIdx = i;
                        firstF = usedSh;
                        firstTried = wmsg;
                    }

                    // The read-only session is removed before the next candidate so that different
                    // credentials do not run into error 1219.
                    Unmount(ip, usedSh);
                    lastTry = ln[i];
                    continue;
                }

                lastTry = ln[i];
                if (log != null) log("[凭据] 「" + ln[i] + "」连接失败：" + NetError.Friendly(fmsg));
                // When the failure text looks like the host or network is unreachable, the
                // remaining identities cannot help, so the loop stops.
                bool noNet = fmsg.Contains("53 ") || fmsg.Contains("51 ") || fmsg.Contains("67 ") || fmsg.ToLower().Contains("network path") || fmsg.Contains("找不到网络");
                if (noNet)
                {
                    break;
                }

                // All sessions to the host are cleared between failed attempts so the next
                // identity starts without a conflicting session.
                Cmd.Run("net", "use \\\\" + ip + " /delete /y", 20);
            }

            if (firstIdx >= 0)
            {
                string tmp, tmp2;
                // The result of the reconnect is ignored. The call still reports false, with
                // readOnly set and usedShare naming the remembered share.
                MountEx(ip, share, lu[firstIdx], lp[firstIdx], out tmp, out tmp2, null);
                usedShare = firstF;
                readOnly = true;
                msg = "能连上，但没有写入权限：" + firstTried + "\n请在目标机开启写权限（关闭“仅来宾”访问、共享权限给到更改/完全控制）。";
                return false;
            }

            msg = ln.Count > 1 ? "已自动尝试：已保存凭据、当前 Windows 登录身份、Guest 空密码，均未成功。请手动输入账号密码。" : "连接失败：" + NetError.Friendly(lastTry);
            return false;
        }

        // UNC-aware unmount
        public static void Unmount(string ip, string share)
        {
            // The UNC is quoted so that share names with spaces stay one argument.
            Cmd.Run("net", "use \"" + Unc(ip, share) + "\" /delete /y", 25);
        }

        public static string NetbiosName(string ip, int timeout)
        {
            // Takes the first name-table line holding both "<00>" and "UNIQUE" and returns its
            // first token. It returns "" when the command fails or no line matches.
            ProcResult r = Cmd.Run("nbtstat", "-A " + ip, timeout);
            if (r.Code != 0)
            {
                return "";
            }

            foreach (string line in r.Out.Split('\n'))
            {
                string l = line.Trim();
                // The guard against tokens starting with "MAC" keeps the MAC address line from
                // being taken as a name.
                if (l.Contains("<00>") && l.ToUpper().Contains("UNIQUE"))
                {
                    string[] parts = l.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0 && !parts[0].StartsWith("MAC"))
                    {
                        return parts[0];
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Picks the first IPv4 address on an interface that is up and not loopback, skipping
        /// link-local 169.254.x and 127.x. With several adapters, the order in which interfaces are
        /// listed decides which address wins.
        /// </summary>
        public static string LocalIpv4(out string mask)
        {
            mask = null;
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                        {
                            continue;
                        }

                        string ip = addr.Address.ToString();
                        if (ip.StartsWith("169.254.") || ip.StartsWith("127."))
                        {
                            continue;
                        }

                        // If the adapter reports no mask, a /24 mask is assumed.
                        mask = addr.IPv4Mask == null ? "255.255.255.0" : addr.IPv4Mask.ToString();
                        return ip;
                    }
                }
            }
            catch
            {
            }

            // Null is returned, with a null mask, when nothing qualifies or the enumeration
            // throws.
            return null;
        }

        /// <summary>
        /// Only the first three octets of the address are used and the last mask octet is ignored.
        /// Host numbers run from 1 to 254, and the machine's own address is left out.
        /// </summary>
        public static List<string> SubnetHosts(string ip, string mask)
        {
            List<string> list = new List<string>();
            string[] o = ip.Split('.');
            string[] m = (mask ?? "255.255.255.0").Split('.');
            if (o.Length != 4 || m.Length != 4)
            {
                return list;
            }

            if (m[0] != "255" || m[1] != "255")
            {
                m[0] = "255";
                m[1] = "255";
                m[2] = "255";
                m[3] = "0";
            }

            int b1 = int.Parse(o[0]);
            int b2 = int.Parse(o[1]);
            int b3 = int.Parse(o[2]);
            for (int a = (m[2] == "255" ? 1 : 256), c = 0; c < a; c++)
            {
                int x = m[2] == "255" ? b3 : c;
                for (int d = 1; d < 255; d++)
                {
                    string h = b1 + "." + b2 + "." + x + "." + d;
                    if (h != ip)
                    {
                        list.Add(h);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Same timed connect as ProbeOne, fixed to port 445. Here the socket is created outside
        /// the try, so an exception from the constructor reaches the caller.
        /// </summary>
        public static bool Probe445(string ip, int timeoutMs)
        {
            AddressFamily af = ip != null && ip.IndexOf(':') >= 0
                ? AddressFamily.InterNetworkV6
                : AddressFamily.InterNetwork;
            Socket sock = new Socket(af, SocketType.Stream, ProtocolType.Tcp);
            sock.Blocking = true;
            try
            {
                IAsyncResult ar = sock.BeginConnect(ip, 445, null, null);
                bool ok = ar.AsyncWaitHandle.WaitOne(timeoutMs, false);
                if (!ok)
                {
                    return false;
                }

                try
                {
                    sock.EndConnect(ar);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                try
                {
                    sock.Close();
                }
                catch
                {
                }
            }
        }

        // TCP fan-out; port 445 open means SMB
        public static List<string> ScanHosts(string mask, Action<int, int> progress)
        {
            // An empty list is returned when no usable local IPv4 address exists.
            string local = LocalIpv4(out mask);
            if (local == null)
            {
                return new List<string>();
            }

            string ip = LocalIpv4(out mask);
            List<string> hosts = SubnetHosts(ip, mask);
            List<string> found = new List<string>();
            object locker = new object();
            int index = 0;
            int total = hosts.Count;
            // The worker pattern is the same as in ScanSubnet, but each host gets only one 445
            // probe and there is no cancellation.
            const int workers = 48;
            List<Thread> list = new List<Thread>();
            for (int w = 0; w < workers; w++)
            {
                Thread t = new Thread(delegate ()
                {
                    while (true)
                    {
                        int i;
                        lock (locker)
                        {
                            i = index++;
                        }

                        if (i >= hosts.Count)
                        {
                            return;
                        }

                        if (Probe445(hosts[i], 700))
                        {
                            lock (locker)
                            {
                                found.Add(hosts[i]);
                            }
                        }

                        if (progress != null)
                        {
                            if (i % 16 == 0)
                            {
                                progress(i, total);
                            }
                        }
                    }
                });
                t.IsBackground = true;
                list.Add(t);
                t.Start();
            }

            foreach (Thread t2 in list)
            {
                t2.Join();
            }

            found.Sort(delegate (string x, string y)
            {
                string[] a = x.Split('.');
                string[] b = y.Split('.');
                for (int i = 0; i < 4; i++)
                {
                    int d = int.Parse(a[i]) - int.Parse(b[i]);
                    if (d != 0)
                    {
                        return d;
                    }
                }

                return 0;
            });
            return found;
        }
    }
}
