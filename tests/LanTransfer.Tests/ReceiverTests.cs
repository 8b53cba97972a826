using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanTransfer.Tests
{
    public class ReceiverTests
    {
        /// <summary>
        /// One window receives (接收文件…) while it sends (发送到接收端…) to itself on 127.0.0.1:
        /// discovery reports the receiver's port, a wrong pairing code is refused, the right one
        /// brings the files and the folder tree.
        /// </summary>
        [Fact]
        public void SendToReceiverWithPairingCode()
        {
            MainForm f = Ux.Open();
            string recv = Ux.NewDir("recv");
            Ux.Get<Cfg>(f, "cfg").ReceiveDir = recv;
            Ux.Call(f, "LoadLocal", TransferTests.Source());
            Ux.Call(f, "SelectAll");
            string code = null, sendLog = null;
            int port = 0;
            string[] found = null;
            var seen = Ux.Answer(
                r =>
                {
                    code = Ux.All<Label>(r).First(l => l.Text.Length == 6 && l.Text.All(char.IsDigit)).Text;
                    port = Ux.Get<ReceiverServer>(f, "receiverServer").Port;
                    found = LanDiscovery.Discover(1500).FirstOrDefault(h => h[3] == port.ToString());
                    Ux.Call(f, "ShowSendDialog");
                    r.Close();
                },
                s =>
                {
                    var boxes = Ux.All<TextBox>(s).ToList();
                    boxes[0].Text = "127.0.0.1"; boxes[1].Text = port.ToString(); boxes[2].Text = code == "000000" ? "111111" : "000000";
                    Ux.Click(s, "开始发送");
                },
                Ux.Dismiss,
                s =>
                {
                    var boxes = Ux.All<TextBox>(s).ToList();
                    boxes[2].Text = code;
                    Ux.Click(s, "开始发送");
                    Ux.Pump(30000, () => boxes[3].Text.Contains("完成："));
                    sendLog = boxes[3].Text;
                    s.Close();
                });
            Ux.Call(f, "ShowReceiverDialog");

            Assert.NotNull(found);
            Assert.StartsWith("发送失败|", seen[2]);
            Assert.Contains("配对码不正确", sendLog);
            Assert.Contains("完成：3 个文件", sendLog);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(recv, "a.txt")));
            Assert.Equal(300000, new FileInfo(Path.Combine(recv, "b.bin")).Length);
            Assert.Equal("gamma", File.ReadAllText(Path.Combine(recv, "tree", "sub", "c.txt")));
            Assert.Equal("127.0.0.1:" + port, Ux.Get<Cfg>(f, "cfg").LastReceiver);
            f.Close();
        }
    }
}
