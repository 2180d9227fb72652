/*
 * Modal dialog that asks whether a battery model, shown with its count, should be added to the
 * configuration, and collects a product code plus a set of feature flags. The constructor lays out
 * every control at fixed pixel positions and pre-checks one box per known flag taken from
 * initialFlags. btnAdd_Click checks the code and only then sets DialogResult.OK; the cancel button
 * closes with Cancel and needs no handler. Callers read ProductCode and FeatureNames after
 * ShowDialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace dornevel
{
    /// <summary>
    /// 扫描到一个配置档里没有的产品型号时弹出：询问是否把它加入配置档。
    /// 用户在这里填产品型号 + 选该型号对应的配置档标志。
    /// </summary>
    public class AddModelToConfigForm : Form
    {
        readonly TextBox textCode;
        readonly Label labelError;
        /// <summary>
        /// Parallel to ModelFeatureFlags.All: box i is labelled and read with flag All[i], so the
        /// two arrays must keep the same order and length.
        /// </summary>
        readonly CheckBox[] featureBoxes;

        public string ProductCode { get { return textCode.Text.Trim(); } }
        public List<string> FeatureNames
        {
            get
            {
                // Flags come back in the order of ModelFeatureFlags.All, not the order they were
                // checked or preset, and an empty list means no box is checked.
                List<string> flags = new List<string>();
                for (int i = 0; i < ModelFeatureFlags.All.Length; i++)
                {
                    if (featureBoxes[i].Checked) flags.Add(ModelFeatureFlags.All[i]);
                }
                return flags;
            }
        }

        // initialFlags：预勾上的已知标识
        public AddModelToConfigForm(string model, int count, IEnumerable<string> initialFlags)
        {
            // Scaling is off so the hard-coded pixel positions below are not rescaled, including
            // the buttons computed from ClientSize.
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            Font = new System.Drawing.Font("黑体", 10.5F, System.Drawing.FontStyle.Regular);
            Text = "加入配置档";
            ClientSize = new System.Drawing.Size(420, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            Label labelTip = new Label();
            labelTip.AutoSize = true;
            labelTip.MaximumSize = new System.Drawing.Size(388, 0);
            labelTip.Location = new System.Drawing.Point(16, 16);
            labelTip.Text = "是否将电池型号 " + model + "（数量 " + count + "）加入配置档？";
            Controls.Add(labelTip);

            Label labelC = new Label();
            labelC.AutoSize = true;
            labelC.Location = new System.Drawing.Point(16, 76);
            labelC.Text = "产品型号：";
            Controls.Add(labelC);
            textCode = new TextBox();
            textCode.Font = new System.Drawing.Font("黑体", 11F, System.Drawing.FontStyle.Regular);
            textCode.Location = new System.Drawing.Point(102, 72);
            textCode.Size = new System.Drawing.Size(160, 26);
            // MaxLength only limits what is typed; ProductCode then trims surrounding spaces.
            textCode.MaxLength = 8;
            Controls.Add(textCode);

            Label labelHint = new Label();
            labelHint.AutoSize = true;
            labelHint.MaximumSize = new System.Drawing.Size(388, 0);
            labelHint.ForeColor = System.Drawing.Color.Gray;
            labelHint.Location = new System.Drawing.Point(16, 112);
            labelHint.Text = "产品型号只做红字显示，不参与烧写；没有可留空。";
            Controls.Add(labelHint);

            Label labelF = new Label();
            labelF.AutoSize = true;
            labelF.Location = new System.Drawing.Point(16, 146);
            labelF.Text = "选中该型号时自动勾选：";
            Controls.Add(labelF);

            // Unknown names in initialFlags are dropped and a null sequence presets nothing, so
            // only boxes that exist can start checked.
            List<string> preset = new List<string>();
            if (initialFlags != null)
            {
                foreach (string f in initialFlags)
                {
                    if (ModelFeatureFlags.IsKnown(f)) preset.Add(f);
                }
            }
            featureBoxes = new CheckBox[ModelFeatureFlags.All.Length];
            for (int i = 0; i < ModelFeatureFlags.All.Length; i++)
            {
                CheckBox cb = new CheckBox();
                cb.AutoSize = true;
                cb.Text = ModelFeatureFlags.All[i];
                // Two columns 190 px apart and 28 px per row: index 3 gives column 1, row 1, i.e.
                // (206, 200).
                cb.Location = new System.Drawing.Point(16 + (i % 2) * 190, 172 + (i / 2) * 28);
                cb.Checked = preset.Contains(ModelFeatureFlags.All[i]);
                featureBoxes[i] = cb;
                Controls.Add(cb);
            }

            // Hidden until btnAdd_Click rejects the code; it sits between the flag rows and the
            // buttons.
            labelError = new Label();
            labelError.AutoSize = true;
            labelError.MaximumSize = new System.Drawing.Size(388, 0);
            labelError.ForeColor = System.Drawing.Color.Red;
            labelError.Location = new System.Drawing.Point(16, 232);
            labelError.Visible = false;
            Controls.Add(labelError);

            // 底部按钮（加入配置档 主按钮 + 不入档）—— 放在 ClientSize 底部内侧
            Button btnAdd = new Button();
            btnAdd.Text = "加入配置档";
            btnAdd.Size = new System.Drawing.Size(112, 34);
            // Anchored inside the bottom-right corner: with the 420×300 client area this is (292,
            // 250), and the cancel button then lands at x = 292 − 8 − 96 = 188.
            btnAdd.Location = new System.Drawing.Point(ClientSize.Width - 16 - btnAdd.Width,
                                                        ClientSize.Height - 16 - btnAdd.Height);
            btnAdd.Click += btnAdd_Click;
            Controls.Add(btnAdd);
            // Enter also triggers btnAdd_Click, so the same check applies from the keyboard.
            AcceptButton = btnAdd;

            Button btnCancel = new Button();
            btnCancel.Text = "不入档";
            btnCancel.Size = new System.Drawing.Size(96, 34);
            btnCancel.Location = new System.Drawing.Point(btnAdd.Left - 8 - btnCancel.Width, btnAdd.Top);
            // Closing with Cancel needs no handler; Esc does the same through CancelButton.
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnCancel);
            CancelButton = btnCancel;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus is set here rather than in the constructor because a control can't take focus
            // before the form is visible.
            textCode.Focus();
        }

        void btnAdd_Click(object sender, EventArgs e)
        {
            string code = ProductCode;
            // Angle brackets are refused, and returning without setting DialogResult keeps the
            // dialog open with the red message so the code can be corrected; an empty code passes,
            // as the hint allows.
            if (code.IndexOf('<') >= 0 || code.IndexOf('>') >= 0)
            {
                labelError.Text = "产品型号不能包含 < 或 >";
                labelError.Visible = true;
                return;
            }
            // Setting DialogResult on a modal form closes it and makes ShowDialog return OK.
            DialogResult = DialogResult.OK;
        }
    }
}
