/*
 * Exercises the MES lookup that turns a scanned whole-unit SN into cell SNs, both through the main
 * form and through MesClient directly. One shared MesServer answers from its bindings file.
 * StartMesMode points a direct-mode config at it, enables MES and types a two-cell model. After
 * that, each scan into richTextBox11 either fills the cell boxes and goes on to the write, or
 * fails and leaves everything empty. The SSH tests go through the jump host named by JUMP_HOST and
 * temporarily rewrite the user's known_hosts file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace dornevel.Tests
{
    /// <summary>
    /// xUnit builds one MesServer for the whole class and passes it to each test through the
    /// constructor, so every test here shares its port and bindings.
    /// </summary>
    public class MesTests : IClassFixture<MesServer>
    {
        readonly MesServer mes;

        public MesTests(MesServer mes)
        {
            this.mes = mes;
        }

        // MES直连本机替身，勾选启用MES，型号手输 2 节并自动烧写
        FormDriver StartMesMode()
        {
            FormDriver d = new FormDriver();
            new MesConfig { ConnectionMode = MesConfig.ModeDirect, MesBaseUrl = mes.BaseUrl }.Save();
            d.Ctl<CheckBox>("checkBoxEnableMES").Checked = true;
            // Ticking the checkbox by itself must have written MesEnabled into the saved config.
            Assert.True(MesConfig.Load().MesEnabled);
            // Two cells matches DEV001's binding, and this is the count that DEV003's three cells
            // are checked against.
            d.SetTypedModel("MES-2", 2);
            return d;
        }

        [Fact]
        public void BoundSnFillsTheCellsAndGoesOnToTheWrite()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = StartMesMode())
                {
                    d.Scan("richTextBox11", "DEV001");
                    Assert.True(FormDriver.Pump(() => d.Log.Contains("电池编号烧写成功"), 15000), d.Log);
                    Assert.Equal("CELLM01", d.Ctl<RichTextBox>("richTextBox3").Text);
                    Assert.Equal("CELLM02", d.Ctl<RichTextBox>("richTextBox5").Text);
                    Assert.Equal("MES查询成功", d.Ctl<Label>("labelMesStatus").Text);
                    // The number line holds the model followed by the cells bound to DEV001,
                    // joined by ';'.
                    Assert.Contains("编号 2节 MES-2;CELLM01;CELLM02", FormDriver.UnitLog());
                }
            });
        }

        [Fact]
        public void FailedQueriesFillNothingAndReturnToTheSnBox()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = StartMesMode())
                {
                    // Each SN pairs with the message at the same index: DEV404 has no binding,
                    // DEV005 is bound to five cells, DEV003 to three while the model says 2, and
                    // the empty string gives no SN.
                    string[] sns = { "DEV404", "DEV005", "DEV003", "" };
                    string[] messages = { "未找到整机SN DEV404 的绑定", "超过4节", "与设置的数量(2)不一致", "整机SN为空" };
                    for (int i = 0; i < sns.Length; i++)
                    {
                        d.Scan("richTextBox11", sns[i]);
                        Assert.True(FormDriver.Pump(() => d.Log.Contains(messages[i]), 15000), d.Log);
                        Assert.Equal("MES查询失败", d.Ctl<Label>("labelMesStatus").Text);
                        Assert.Equal("", d.Ctl<RichTextBox>("richTextBox3").Text);
                        // After each failure the SN box is editable again and fgisp is back at 0,
                        // so the next scan in the loop starts from the same state.
                        Assert.False(d.Ctl<RichTextBox>("richTextBox11").ReadOnly);
                        Assert.Equal(0, (int)d.Get("fgisp"));
                    }
                    // None of the four failures may reach the unit, so its log must hold no number
                    // line.
                    Assert.DoesNotContain("编号", FormDriver.UnitLog());
                }
            });
        }

        // 在MES设置里改MES地址，再按给定的按钮
        static DialogResult EditUrlAndPress(Form dialog, string url, string button)
        {
            // The URL goes into the dialog's first TextBox. Single throws unless exactly one
            // button carries the given text.
            dialog.Controls.OfType<TextBox>().First().Text = url;
            dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            return dialog.DialogResult;
        }

        [Fact]
        public void SettingsDialogSavesOnSaveAndLeavesTheFileOnCancel()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = new FormDriver())
                {
                    new MesConfig { ConnectionMode = MesConfig.ModeDirect, MesBaseUrl = mes.BaseUrl }.Save();
                    d.Answer = f => EditUrlAndPress(f, "http://127.0.0.1:18099/", "保存");
                    d.Click("buttonMesSettings");
                    Assert.Contains("MES设置已保存：直连 http://127.0.0.1:18099/", d.Log);
                    Assert.Equal("http://127.0.0.1:18099/", MesConfig.Load().MesBaseUrl);
                    string saved = File.ReadAllText(MesConfig.ConfigFilePath);

                    d.Answer = f => EditUrlAndPress(f, "http://127.0.0.1:18098/", "取消");
                    d.Click("buttonMesSettings");
                    Assert.Equal(saved, File.ReadAllText(MesConfig.ConfigFilePath));
                    // Exactly one save line in the log shows that the cancelled edit logged no
                    // save.
                    Assert.Equal(1, d.Log.Split('\n').Count(l => l.Contains("MES设置已保存")));
                }
            });
        }

        static string JumpHost
        {
            // Uses JUMP_HOST when it is set; otherwise it uses the current user on the local
            // machine at port 2222.
            get { return Environment.GetEnvironmentVariable("JUMP_HOST") ?? Environment.UserName + "@127.0.0.1:2222"; }
        }

        [Fact]
        public void QueryThroughTheJumpHostWithAKey()
        {
            MesConfig cfg = new MesConfig { ConnectionMode = MesConfig.ModeSshJump, MesBaseUrl = mes.BaseUrl, SshJumpHost = JumpHost, SshAuthMode = MesConfig.AuthKeyless };
            MesQueryResult r = MesClient.QueryCellSns(cfg, "DEV001", 20000);
            Assert.True(r.Success, r.Message);
            Assert.Equal(new[] { "CELLM01", "CELLM02" }, r.CellSns);
        }

        // 密码模式（SSH.NET）和免密模式一样按 ~/.ssh/known_hosts 认跳板机：首次记下，换了密钥就拒绝
        [Fact]
        public void PasswordModeRecordsTheJumpHostKeyAndRefusesAnother()
        {
            string knownHosts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");
            string saved = File.Exists(knownHosts) ? File.ReadAllText(knownHosts) : "";
            // The user becomes mesjump while host and port are taken from JumpHost after its '@'.
            // JumpHost must therefore contain '@', or IndexOf gives -1 and Substring throws.
            MesConfig cfg = new MesConfig { ConnectionMode = MesConfig.ModeSshJump, MesBaseUrl = mes.BaseUrl, SshJumpHost = "mesjump" + JumpHost.Substring(JumpHost.IndexOf('@')), SshAuthMode = MesConfig.AuthPassword };
            cfg.SetSshPassword("mesjump-pass");
            try
            {
                File.WriteAllText(knownHosts, "");
                MesQueryResult r = MesClient.QueryCellSns(cfg, "DEV001", 20000);
                Assert.True(r.Success, r.Message);
                // The recorded entry must be a single line of three space-separated fields, with
                // the host key in Base64 as the last field.
                string[] entry = File.ReadAllText(knownHosts).Trim().Split(' ');
                Assert.Equal(3, entry.Length);
                byte[] other = Convert.FromBase64String(entry[2]);
                // Flipping the lowest bit of the last key byte gives a different key under the
                // same host entry.
                other[other.Length - 1] ^= 1;
                File.WriteAllText(knownHosts, entry[0] + " " + entry[1] + " " + Convert.ToBase64String(other) + "\n");
                r = MesClient.QueryCellSns(cfg, "DEV001", 20000);
                Assert.False(r.Success);
                Assert.StartsWith("SSH连接失败", r.Message);
            }
            finally
            {
                // Puts the user's known_hosts back as it was; if there was none, an empty file is
                // left in its place.
                File.WriteAllText(knownHosts, saved);
            }
        }

        [Fact]
        public void ClosedJumpHostPortGivesTheSshExitCode()
        {
            // FreePort returns a port that nothing listens on, so the ssh call cannot connect.
            MesConfig cfg = new MesConfig { ConnectionMode = MesConfig.ModeSshJump, MesBaseUrl = mes.BaseUrl, SshJumpHost = Environment.UserName + "@127.0.0.1:" + StandInProcess.FreePort() };
            MesQueryResult r = MesClient.QueryCellSns(cfg, "DEV001");
            Assert.False(r.Success);
            Assert.StartsWith("SSH跳板调用失败(退出码 255)", r.Message);
        }
    }
}
