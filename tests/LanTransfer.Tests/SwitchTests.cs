using System.Diagnostics;
using System.IO;
using Xunit;

namespace LanTransfer.Tests
{
    public class SwitchTests
    {
        /// <summary>Program.Main's self-test switches: each opens the window, does its part, closes.</summary>
        [Theory]
        [InlineData("--mainshot", "mainshot 1240x820")]
        [InlineData("--dlgtest", "dlgshot:dlg_cred")]
        [InlineData("--helpshot", "helpshot:closed")]
        [InlineData("--recvshot", "recvshot:closed")]
        [InlineData("--seltest", "seltest:after label=已选")]
        [InlineData("--tmpdlg", "tmpdlg:shown-ok")]
        [InlineData("--tmpdeltest", "tmpdlg:shown-ok")]
        public void SwitchRunsAndExits(string sw, string traced)
        {
            string home = Ux.NewDir("xdg");
            var psi = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" " + sw) { UseShellExecute = false };
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(90000), sw + " did not exit");
                Assert.Equal(0, p.ExitCode);
            }
            Assert.Contains(traced, File.ReadAllText(Path.Combine(home, "LanExpress", "trace.log")));
        }
    }
}
