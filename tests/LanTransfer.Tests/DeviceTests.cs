using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanTransfer.Tests
{
    public class DeviceTests
    {
        static void Fill(Form f, params string[] values)
        {
            // The credential dialog's boxes in order: name, IP, share, user, password.
            var boxes = Ux.All<TextBox>(f).ToList();
            for (int i = 0; i < values.Length; i++) boxes[i].Text = values[i];
        }

        [Fact]
        public void AddEditAndProtocolsSurviveRestart()
        {
            MainForm f = Ux.Open();
            string dir = Cfg.Dir;
            // An empty IP keeps the dialog open with a warning; then two devices are saved.
            var seen = Ux.Answer(
                d => { Fill(d, "nas", "", "", "lt", "ltpass"); Ux.Click(d, "保存并连接"); },
                box => box.Close(),
                d => { Fill(d, "", "127.0.0.1", "", "lt", "ltpass"); Ux.Click(d, "保存并连接"); });
            Ux.Call(f, "EditDevice", new object[] { null });
            // Mono paints a message box's text, so its title shows that it came up.
            Assert.Equal(3, seen.Count);
            Assert.StartsWith("提示|", seen[1]);
            Ux.Answer(d => { Fill(d, "second", "127.0.0.2", "", "bob", "pw2"); Ux.Click(d, "保存并连接"); });
            Ux.Call(f, "EditDevice", new object[] { null });

            // 协议设置… on the selected device: FTP with TLS on 2121, SFTP and WebDAV with roots.
            var lvDev = Ux.Get<ListView>(f, "lvDev");
            Assert.Equal(2, lvDev.Items.Count);
            lvDev.Items.Cast<ListViewItem>().First(i => ((Device)i.Tag).Ip == "127.0.0.1").Selected = true;
            Ux.Answer(d =>
            {
                var checks = Ux.All<CheckBox>(d).ToList();
                checks.ForEach(x => x.Checked = true);
                var boxes = Ux.All<TextBox>(d).ToList();
                boxes[0].Text = "2121"; boxes[2].Text = "2222"; boxes[3].Text = "up"; boxes[4].Text = "8080"; boxes[5].Text = "dav";
                Ux.Click(d, "保存");
            });
            Ux.Call(f, "EditProtocols");
            f.Close();

            Cfg.Dir = dir;
            Cfg c = Cfg.Load();
            Device a = c.Find("127.0.0.1");
            Assert.Equal("127.0.0.1", a.Name);
            Assert.True(Crypto.IsEnc(a.Pwd));
            Assert.Equal("ltpass", Crypto.Plain(a));
            Assert.True(a.UseFtp && a.FtpTls && a.UseSftp && a.UseDav);
            Assert.Equal(2121, a.FtpPort);
            Assert.Equal(2222, a.SftpPort);
            Assert.Equal("up", a.SftpRoot);
            Assert.Equal(8080, a.DavPort);
            Assert.Equal("SMB/FTPS/SFTP/WebDAV", a.ProtocolText());
            Assert.Equal("pw2", Crypto.Plain(c.Find("127.0.0.2")));
        }

        [Fact]
        public void SmbConnectEndsInFriendlyMessage()
        {
            // Mounting a share is Windows-only (mpr.dll, net use); here it fails with the program's message.
            MainForm f = TransferTests.OpenWith(d => d.LastShare = "share");
            var seen = Ux.Answer(Ux.Dismiss);
            Ux.Call(f, "ConnectSelected", true);
            Assert.StartsWith("连接失败|", seen.Single());
            f.Close();
        }
    }
}
