/*
 * Edits MES connection settings on a private clone of the MesConfig that is passed in. The
 * constructor lays out the controls at fixed pixel positions using values from that clone, and
 * ApplyTo copies the control values into whichever config it is given. Test connection applies
 * them to a further throwaway clone and calls MesClient.TestConnection. Save applies them to
 * Config, saves it and closes the dialog with OK, while Cancel leaves Config exactly as it was
 * cloned.
 */
using System;
using System.Windows.Forms;

namespace dornevel
{
    /// <summary>
    /// MES设置：连接方式（直连 / SSH跳板）、MES地址、跳板机、认证方式与密码。
    /// 编辑的是配置的副本，点“保存”才写入 mes_config.json，取消则保持原设置。
    /// </summary>
    public class MesSettingsForm : Form
    {
        readonly RadioButton radioDirect;
        readonly RadioButton radioSsh;
        readonly TextBox textUrl;
        readonly TextBox textJumpHost;
        readonly RadioButton radioKeyless;
        readonly RadioButton radioPassword;
        readonly TextBox textPassword;
        readonly Label labelResult;

        public MesConfig Config { get; private set; }

        public MesSettingsForm(MesConfig cfg)
        {
            // The clone is made before any control is built, because every initial value below is
            // read from Config.
            Config = cfg.Clone();
            // With AutoScaleMode set to None, nothing is rescaled for DPI or font size, so the
            // hard-coded coordinates and sizes are used exactly as written.
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            Font = new System.Drawing.Font("黑体", 10.5F, System.Drawing.FontStyle.Regular);
            Text = "MES设置";
            ClientSize = new System.Drawing.Size(480, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            AddLabel("连接方式：", 16, 20);
            // WinForms unchecks a radio button's siblings in the same parent, so each pair sits in
            // its own Panel to keep the connection choice and the auth choice independent.
            Panel panelMode = new Panel();
            panelMode.Location = new System.Drawing.Point(120, 14);
            panelMode.Size = new System.Drawing.Size(340, 28);
            // If ConnectionMode matches neither test, both buttons start unchecked, and ApplyTo
            // then writes ModeSshJump because radioDirect is not checked. The auth pair below
            // works the same way and falls back to AuthKeyless.
            radioDirect = AddRadio(panelMode, "直连", 0, Config.ConnectionMode == MesConfig.ModeDirect);
            radioSsh = AddRadio(panelMode, "SSH跳板", 110, Config.IsSshMode);
            Controls.Add(panelMode);

            AddLabel("MES地址：", 16, 58);
            textUrl = AddText(Config.MesBaseUrl, 54);

            AddLabel("跳板机：", 16, 96);
            textJumpHost = AddText(Config.SshJumpHost, 92);

            AddLabel("认证方式：", 16, 134);
            Panel panelAuth = new Panel();
            panelAuth.Location = new System.Drawing.Point(120, 128);
            panelAuth.Size = new System.Drawing.Size(340, 28);
            radioKeyless = AddRadio(panelAuth, "免密", 0, Config.SshAuthMode == MesConfig.AuthKeyless);
            radioPassword = AddRadio(panelAuth, "密码", 110, Config.SshAuthMode == MesConfig.AuthPassword);
            Controls.Add(panelAuth);

            AddLabel("密码：", 16, 172);
            textPassword = AddText(Config.GetSshPassword(), 168);
            textPassword.PasswordChar = '*';

            Button btnTest = new Button();
            btnTest.Text = "测试连接";
            btnTest.Size = new System.Drawing.Size(112, 34);
            btnTest.Location = new System.Drawing.Point(16, 206);
            btnTest.Click += btnTest_Click;
            Controls.Add(btnTest);

            labelResult = new Label();
            labelResult.Location = new System.Drawing.Point(136, 206);
            labelResult.Size = new System.Drawing.Size(330, 60);
            Controls.Add(labelResult);

            Button btnSave = new Button();
            btnSave.Text = "保存";
            btnSave.Size = new System.Drawing.Size(96, 34);
            // The button is placed from the ClientSize set earlier: x = 480 - 16 - 96 = 368 and y
            // = 330 - 16 - 34 = 280. Cancel then sits at x = 368 - 8 - 96 = 264.
            btnSave.Location = new System.Drawing.Point(ClientSize.Width - 16 - btnSave.Width,
                                                        ClientSize.Height - 16 - btnSave.Height);
            btnSave.Click += btnSave_Click;
            Controls.Add(btnSave);
            AcceptButton = btnSave;

            Button btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Size = new System.Drawing.Size(96, 34);
            btnCancel.Location = new System.Drawing.Point(btnSave.Left - 8 - btnCancel.Width, btnSave.Top);
            // Clicking a button whose DialogResult is set closes the modal dialog, and
            // CancelButton also maps Esc to this button.
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnCancel);
            CancelButton = btnCancel;
        }

        void AddLabel(string text, int x, int y)
        {
            Label label = new Label();
            label.AutoSize = true;
            label.Location = new System.Drawing.Point(x, y);
            label.Text = text;
            Controls.Add(label);
        }

        TextBox AddText(string text, int y)
        {
            TextBox box = new TextBox();
            box.Location = new System.Drawing.Point(120, y);
            box.Size = new System.Drawing.Size(340, 26);
            box.Text = text;
            Controls.Add(box);
            return box;
        }

        static RadioButton AddRadio(Panel panel, string text, int x, bool isChecked)
        {
            RadioButton radio = new RadioButton();
            radio.AutoSize = true;
            radio.Location = new System.Drawing.Point(x, 2);
            radio.Text = text;
            radio.Checked = isChecked;
            panel.Controls.Add(radio);
            return radio;
        }

        // 把对话框里的值写进配置
        void ApplyTo(MesConfig cfg)
        {
            // The URL and host are trimmed, but the password is stored as typed, so leading or
            // trailing spaces count as part of it.
            cfg.ConnectionMode = radioDirect.Checked ? MesConfig.ModeDirect : MesConfig.ModeSshJump;
            cfg.MesBaseUrl = textUrl.Text.Trim();
            cfg.SshJumpHost = textJumpHost.Text.Trim();
            cfg.SshAuthMode = radioPassword.Checked ? MesConfig.AuthPassword : MesConfig.AuthKeyless;
            cfg.SetSshPassword(textPassword.Text);
        }

        void btnTest_Click(object sender, EventArgs e)
        {
            // The test works on a clone, so it never changes Config; only Save does.
            MesConfig cfg = Config.Clone();
            ApplyTo(cfg);
            labelResult.ForeColor = System.Drawing.SystemColors.ControlText;
            labelResult.Text = "正在测试…";
            // TestConnection runs synchronously on the UI thread and blocks painting, so the label
            // is repainted here to show the waiting text before the call.
            labelResult.Refresh();
            Cursor = Cursors.WaitCursor;
            string message;
            bool ok = MesClient.TestConnection(cfg, out message);
            Cursor = Cursors.Default;
            labelResult.ForeColor = ok ? System.Drawing.Color.Green : System.Drawing.Color.Red;
            labelResult.Text = message;
        }

        void btnSave_Click(object sender, EventArgs e)
        {
            ApplyTo(Config);
            // Save runs before DialogResult is set, so the dialog closes only after Save has
            // returned.
            Config.Save();
            DialogResult = DialogResult.OK;
        }
    }
}
