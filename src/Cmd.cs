/*
 * Runs a console command (net, nbtstat) with a time limit and hands back its exit code and
 * output. A command that can't be started, or that runs past the limit, gives code -1.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace LanTransfer
{
    public class ProcResult
    {
        public int Code = -1;
        public string Out = "";
    }

    public static class Cmd
    {
        public static ProcResult Run(string file, string args, int timeoutSec)
        {
            ProcResult r = new ProcResult();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(file, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // Both pipes are drained while waiting, so a chatty command can't block on a
                    // full buffer.
                    Task<string> outText = p.StandardOutput.ReadToEndAsync();
                    p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(Math.Max(1, timeoutSec) * 1000))
                    {
                        try { p.Kill(); } catch { }
                        return r;
                    }
                    r.Out = outText.Result;
                    r.Code = p.ExitCode;
                }
            }
            catch (Exception ex) { MainForm.Trace("cmd:" + file + " " + ex.Message); }
            return r;
        }
    }
}
