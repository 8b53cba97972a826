/*
 * Entry point. A recognised first argument sets MainForm static test or screenshot flags and runs
 * the form directly, skipping visual styles, the single-instance check and error handling.
 * Otherwise the process becomes DPI aware and takes a session-local named mutex. A second launch
 * opens no window: it signals the running copy with a registered broadcast message or, failing
 * that, brings that copy's window forward by process name. Exceptions thrown while the form runs
 * are written to a file under Cfg.Dir and shown in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LanTransfer
{
    internal static class Program
    {
        /// <summary>
        /// SW_RESTORE for ShowWindowAsync; 0xFFFF is HWND_BROADCAST, which posts to all top-level
        /// windows.
        /// </summary>
        const int SwRestore = 9;
        static readonly IntPtr HwndBroadcast = new IntPtr(0xFFFF);

        /// <summary>
        /// Kept in a static field so the owned mutex stays referenced while the application runs.
        /// </summary>
        private static Mutex singleMutex;

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string lpString);
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// RegisterWindowMessage returns the same ID for the same string in every process, so
        /// instances agree on it; 0 means registration failed or user32 lacks the call.
        /// </summary>
        internal static readonly int ActivateMessage = RegisterActivateMessage();

        static int RegisterActivateMessage()
        {
            try { return RegisterWindowMessage("LanExpress.Activate.v2"); } catch { return 0; }
        }

        // 已有实例时：先广播激活消息，不行再按进程名找到主窗口置前。
        private static void ActivateExisting()
        {
            bool posted = false;
            try
            {
                if (ActivateMessage != 0)
                {
                    // Posts eight times, 120 ms apart, for about a second. posted becomes true
                    // after the first post regardless of PostMessage's result, so the process-name
                    // fallback runs only if registration failed or posting threw.
                    for (int i = 0; i < 8; i++)
                    {
                        PostMessage(HwndBroadcast, ActivateMessage, IntPtr.Zero, IntPtr.Zero);
                        posted = true;
                        Thread.Sleep(120);
                    }
                }
            }
            catch { }
            if (posted) return;

            try
            {
                string name = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    // Skips this process and processes without a main window; the first remaining
                    // match is restored and brought to the front.
                    if (p.Id == Process.GetCurrentProcess().Id || p.MainWindowHandle == IntPtr.Zero) continue;
                    ShowWindowAsync(p.MainWindowHandle, SwRestore);
                    SetForegroundWindow(p.MainWindowHandle);
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Test launches only optionally become DPI aware and catch no exceptions from the form.
        /// </summary>
        static void RunTestMode(bool dpiAware)
        {
            // Wrapped as in Main, because the call throws where user32 lacks this entry point.
            if (dpiAware) try { SetProcessDPIAware(); } catch { }
            Application.Run(new MainForm());
        }

        [STAThread]
        private static void Main()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Only the first argument is read; anything unrecognised falls through to a normal
            // start.
            string mode = args.Length > 1 ? args[1] : null;
            switch (mode)
            {
                case "--tmpdlg":
                    MainForm.AutoCloseTmpDialog = true;
                    RunTestMode(false);
                    return;
                case "--tmpdeltest":
                    MainForm.AutoCloseTmpDialog = true;
                    MainForm.AutoConfirmTmpDelete = true;
                    RunTestMode(false);
                    return;
                case "--dlgtest":
                    MainForm.DlgShot = true;
                    RunTestMode(true);
                    return;
                case "--mainshot":
                    MainForm.DlgShot = true;
                    MainForm.MainShot = true;
                    RunTestMode(true);
                    return;
                case "--recvshot":
                    MainForm.RecvShot = true;
                    RunTestMode(true);
                    return;
                case "--helpshot":
                    MainForm.DlgShot = true;
                    MainForm.HelpShot = true;
                    RunTestMode(true);
                    return;
                case "--seltest":
                    MainForm.SelTest = true;
                    RunTestMode(true);
                    return;
            }

            // Wrapped because the call throws where user32 lacks this entry point.
            try { SetProcessDPIAware(); } catch { }

            bool createdNew = false;
            try
            {
                // The mutex is requested already owned; createdNew false means another instance
                // holds it. If creation throws, the catch lets this instance start anyway.
                singleMutex = new Mutex(true, "Local\\LanExpress.SingleInstance", out createdNew);
                if (!createdNew)
                {
                    ActivateExisting();
                    return;
                }
            }
            catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                try
                {
                    // Writing the error file is best effort; the full exception text is shown to
                    // the user either way.
                    File.WriteAllText(Path.Combine(Cfg.Dir, "startup_error.txt"), ex.ToString(), Encoding.UTF8);
                }
                catch { }
                MessageBox.Show("启动失败：\n" + ex.ToString(), "错误");
            }
        }
    }
}
