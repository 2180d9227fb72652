/*
 * Keeps a battery-model config file beside the executable, ties the model combo box to that file's
 * per-model cell count, product code and feature flags, and runs cell-serial scanning and the
 * write sequence to the pack. The config is parsed into four index-aligned static lists that the
 * combo box, its owner-drawn items, the count box and the product-code label all read by the same
 * index. Scanning moves the caret through the whole-machine SN box (SN or MES mode) and cell boxes
 * 3, 5, 6, 7; the last Enter sets fgisp to 1. Each call to autoupdatamode then advances the fgisp
 * state machine: ISP, RTC, optional cycle clear, then coding. button30 must first fix BatModel and
 * batnumber, which both scanning and autoupdatamode check against.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Management;
using Microsoft.Win32.SafeHandles;
using System.IO;
using Renci.SshNet;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Collections;

namespace dornevel
{
    public partial class Form1 : Form
    {
        // ---------------- 电池型号配置档 ----------------
        // 配置档 updatamodel.txt，可执行文件所在目录下，条目格式：
        //   <Battery_Model><型号><数量>[<产品型号>][<功能标志>...]
        private static string ModelConfigPath
        {
            // Resolved against the startup directory, so reads and writes hit the same file
            // whatever the current working directory is.
            get { return System.IO.Path.Combine(Application.StartupPath, MODEL_CONFIG_FILE); }
        }

        /// <summary>
        /// Splitting on both brackets and dropping empty pieces turns
        /// "&lt;Battery_Model&gt;&lt;A1&gt;&lt;2&gt;" into ["Battery_Model","A1","2"]. An empty
        /// field "&lt;&gt;" vanishes and shifts every later field down one position, and text
        /// outside the brackets also becomes a field.
        /// </summary>
        private static string[] SplitModelConfigLine(string line)
        {
            // Null or empty input gives a zero-length array, so the caller's Length checks skip
            // the line.
            if (string.IsNullOrEmpty(line))
            {
                return new string[0];
            }
            return line.Split(new char[] { '<', '>' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Rebuilds the name, count, code and flag lists from scratch; entry i of each list
        /// describes the same model because all four are added in one branch. Returns true only if
        /// at least one valid model line was read. File.ReadAllLines throws when the file is
        /// missing, so callers wrap this in try/catch.
        /// </summary>
        private static bool LoadModelConfig()
        {
            modelConfigNames.Clear();
            modelConfigCounts.Clear();
            modelConfigCodes.Clear();
            modelConfigFlags.Clear();
            // Reset before reading, so a file without a valid Default line selects the first
            // model.
            modelConfigDefault = 1;
            foreach (string rawLine in File.ReadAllLines(ModelConfigPath))
            {
                string line = rawLine.Trim();
                string[] pc = SplitModelConfigLine(line);
                // Lines with fewer than three fields, or with an unrecognised first field, are
                // skipped without any message.
                if (pc.Length >= 3 && pc[0] == "Battery_Model")
                {
                    int cnt;
                    // Counts outside 1..4 drop the whole line, because there are only four cell
                    // boxes to fill.
                    if (int.TryParse(pc[2], out cnt) && cnt >= 1 && cnt <= 4)
                    {
                        modelConfigNames.Add(pc[1]);
                        modelConfigCounts.Add(cnt);
                        // pos is the index where feature flags begin; 4 skips the tag, name, count
                        // and product-code fields.
                        int pos = 4;
                        // If the fourth field is already a known flag name, the line is read in
                        // the older layout with no product code. For example,
                        // "<Battery_Model><X><2><flag>" gives code "" and flags starting at index
                        // 3. As a result, a product code spelled like a flag name is read as a
                        // flag.
                        if (pc.Length >= 4 && ModelFeatureFlags.IsKnown(pc[3]))
                        {
                            // 旧格式（无料号、消息码在第3段），向前兼容
                            modelConfigCodes.Add("");
                            pos = 3;
                        }
                        else
                        {
                            // With exactly three fields the code is "" and the following loop adds
                            // no flags.
                            modelConfigCodes.Add(pc.Length >= 4 ? pc[3] : "");
                        }
                        var flagsL = new List<string>();
                        // Every remaining field is handed to ModelFeatureFlags.Parse as a raw flag
                        // name.
                        for (int i = pos; i < pc.Length; i++)
                        {
                            flagsL.Add(pc[i]);
                        }
                        modelConfigFlags.Add(ModelFeatureFlags.Parse(flagsL));
                    }
                }
                else if (pc.Length >= 2 && pc[0] == "Default")
                {
                    int def;
                    // Values that are non-numeric or below 1 are ignored and the default stays at
                    // 1. There is no upper bound here; the caller falls back to the first model
                    // when the value is too large. If there are several Default lines, the last
                    // valid one wins.
                    if (int.TryParse(pc[1], out def) && def >= 1)
                    {
                        modelConfigDefault = def;
                    }
                }
            }
            // False means the file held no usable model line, even if it did have a Default line.
            return modelConfigNames.Count > 0;
        }

        /// <summary>
        /// Stores the selection as a 1-based index, so the combo index 2 is written as
        /// "&lt;Default&gt;&lt;3&gt;". Every "&lt;Default&gt;&lt;...&gt;" pair in the file is
        /// rewritten. When no "&lt;Default&gt;" text exists, a new line is put at the top of the
        /// file.
        /// </summary>
        private static void SaveModelConfigDefault(int index1Based)
        {
            string path = ModelConfigPath;
            string text = File.ReadAllText(path);
            string newText;
            if (text.IndexOf("<Default>", StringComparison.Ordinal) >= 0)
            {
                // [^>]* matches any value, including an empty one. A "<Default>" that is not
                // followed by a bracketed field leaves the text unchanged, so nothing is written.
                newText = Regex.Replace(text, "<Default><[^>]*>", "<Default><" + index1Based + ">");
            }
            else
            {
                newText = "<Default><" + index1Based + ">\r\n" + text;
            }
            // Skips the disk write when the value is unchanged, for example when the same model is
            // selected again.
            if (newText != text)
            {
                File.WriteAllText(path, newText);
            }
        }

        /// <summary>
        /// Offers to save a manually entered model. The dialog starts with the feature boxes that
        /// are currently ticked. Cancelling leaves the file untouched, and a write failure is shown
        /// in a message box instead of being thrown.
        /// </summary>
        private void PromptAddModelToConfig(string model, int count)
        {
            if (string.IsNullOrEmpty(model))
            {
                return;
            }
            // A name such as "A<B" would be split into extra fields on the next load and shift the
            // count field, so it is rejected.
            if (model.IndexOf('<') >= 0 || model.IndexOf('>') >= 0)
            {
                MessageBox.Show("电池型号不能包含 < 或 >，无法加入配置档。", "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            string productCode;
            List<string> flags;
            // ProductCode and FeatureNames are read inside the using block, before the dialog is
            // disposed.
            using (AddModelToConfigForm dlg = new AddModelToConfigForm(model, count, CurrentFeatureFlags()))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                productCode = dlg.ProductCode;
                flags = dlg.FeatureNames;
            }
            try
            {
                AppendModelToConfig(model, count, productCode, flags);
                richTextBox9.AppendText("已加入配置档并设为默认：" + model + "（数量 " + count
                    + (productCode.Length > 0 ? "，产品型号 " + productCode : "")
                    + (flags.Count > 0 ? "，功能 " + string.Join("、", flags.ToArray()) : "")
                    + "）\r\n");
                UpdateProductCodeDisplay();   // 刷新：刚加入的型号显示对应业务的产品型号
            }
            catch (Exception ex)
            {
                MessageBox.Show("写入配置档失败：" + ex.Message, "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Writes one entry line and then marks it as the default. The product-code field is left
        /// out when it is empty, so a flags-only entry is read back through the older-layout branch
        /// of LoadModelConfig.
        /// </summary>
        private static void AppendModelToConfig(string model, int count, string productCode, System.Collections.Generic.IEnumerable<string> flags)
        {
            string cfgPath = ModelConfigPath;
            // A null product code is treated as empty, which means no code field is written.
            if (productCode == null) productCode = "";
            string entry = "<Battery_Model><" + model + "><" + count + ">"
                         + (productCode.Length > 0 ? "<" + productCode + ">" : "")
                         + ModelFeatureFlags.Format(flags);
            if (File.Exists(cfgPath))
            {
                string content = File.ReadAllText(cfgPath);
                // Adds a CRLF when the file does not end in a newline, so the new entry always
                // starts on its own line.
                if (content.Length > 0 && !content.EndsWith("\n"))
                {
                    content += "\r\n";
                }
                File.WriteAllText(cfgPath, content + entry);
            }
            else
            {
                // A new file gets Default 1 so that its only entry is the default.
                File.WriteAllText(cfgPath, "<Default><1>" + "\r\n" + entry);
            }

            // Reloads the static lists and sets the default only if the entry just written parsed
            // as the last model. An entry rejected by LoadModelConfig, for example one with a
            // count of 5, leaves Default unchanged. The combo box items are not refreshed here.
            if (LoadModelConfig() && modelConfigNames[modelConfigNames.Count - 1] == model)
            {
                SaveModelConfigDefault(modelConfigNames.Count);
            }
        }

        /// <summary>
        /// Copies the configured cell count of the selected model into the count box and makes that
        /// box read-only. An index outside the list leaves the box as it is.
        /// </summary>
        private void SyncCountBoxFromModel()
        {
            int idx = comboBoxModel.SelectedIndex;
            if (idx < 0 || idx >= modelConfigCounts.Count)
            {
                return;
            }
            richTextBox4.Text = modelConfigCounts[idx].ToString();
            richTextBox4.ReadOnly = true;
        }

        // ---------------- 测试功能 ↔ 配置档功能标志 ----------------
        // 显示顺序与 ModelFeatureFlags.All 一致
        private System.Windows.Forms.CheckBox[] FeatureCheckBoxes()
        {
            // Element i is paired with ModelFeatureFlags.All[i] by both callers, so the order must
            // stay aligned and the array must be at least as long as All.
            return new System.Windows.Forms.CheckBox[] { checkBox1, checkBoxTelleRaSN, checkBoxClearCycle, checkBoxAutoCal };
        }

        /// <summary>
        /// Returns the flag names of the ticked boxes, in All order; null slots are skipped.
        /// </summary>
        private List<string> CurrentFeatureFlags()
        {
            var names = new List<string>();
            var cbs = FeatureCheckBoxes();
            for (int i = 0; i < ModelFeatureFlags.All.Length; i++)
            {
                if (cbs[i] != null && cbs[i].Checked)
                    names.Add(ModelFeatureFlags.All[i]);
            }
            return names;
        }

        // 型号没带功能标志则全不勾
        private void ApplyModelFlags(int idx)
        {
            List<string> flags = (idx >= 0 && idx < modelConfigFlags.Count)
                ? modelConfigFlags[idx] : new List<string>();
            // An index out of range gives an empty list, so every box is unticked.
            var cbs = FeatureCheckBoxes();
            for (int i = 0; i < ModelFeatureFlags.All.Length; i++)
            {
                if (cbs[i] == null) continue;
                bool want = flags.Contains(ModelFeatureFlags.All[i]);
                // Writing only when the value differs avoids raising CheckedChanged on boxes that
                // already have the right state.
                if (cbs[i].Checked != want) cbs[i].Checked = want;
            }
        }

        // 显示当前型号的产品型号（消息码）；找不到型号则隐藏
        private void UpdateProductCodeDisplay()
        {
            // Unchecking import mode clears the combo items but not the loaded lists, so a typed
            // name can still match a model from the last load and show its code.
            int idx;
            if (checkBoxImportModel.Checked)
                idx = comboBoxModel.SelectedIndex;
            else
                idx = modelConfigNames.LastIndexOf(comboBoxModel.Text.Trim()); // 重名取最后一个
            if (idx < 0 || idx >= modelConfigCodes.Count)
            {
                labelProductCode.Visible = false;
                return;
            }
            string code = modelConfigCodes[idx];
            // An empty code shows a gray dash, while a real code shows in red. When no model
            // matches, the label is hidden instead.
            labelProductCode.Text = code.Length > 0 ? code : "—";
            labelProductCode.ForeColor = code.Length > 0 ? Color.Red : Color.Gray;
            labelProductCode.Visible = true;
        }

        /// <summary>
        /// Widens the open drop-down to fit the widest item as DrawItem renders it ("code：" +
        /// name), adding the scrollbar width and an 8 px margin. It is never narrower than the
        /// combo and never wider than the screen's working width minus 60. For example, a 200 px
        /// text with a 17 px scrollbar needs 225 px, which becomes the width if the combo is
        /// narrower. In manual mode the list is empty, so the width is just the combo width.
        /// </summary>
        private void RefreshModelDropDownWidth()
        {
            int w = comboBoxModel.Width;
            for (int i = 0; i < comboBoxModel.Items.Count; i++)
            {
                string code = i < modelConfigCodes.Count ? modelConfigCodes[i] : "";
                string text = (code.Length > 0 ? code + "：" : "") + comboBoxModel.Items[i];
                int iw = TextRenderer.MeasureText(text, comboBoxModel.Font).Width
                       + SystemInformation.VerticalScrollBarWidth + 8;
                if (iw > w) w = iw;
            }
            int maxW = Screen.FromControl(comboBoxModel).WorkingArea.Width - 60;
            comboBoxModel.DropDownWidth = Math.Min(w, maxW);
        }

        // 下拉列表项目渲染：产品型号（消息码）红色显示
        private void comboBoxModel_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Drawn first for every state, so the edit area and the list items both get the
            // correct selection background.
            e.DrawBackground();
            // Returns early, so the closed combo shows only the model name; the red code prefix
            // appears only in the open list.
            if ((e.State & DrawItemState.ComboBoxEdit) != 0)
            {
                // DrawMode=OwnerDrawFixed 时，编辑框文字由所有者绘制；
                // DropDownList 无编辑子控件，必须手动画选中项文字，否则为空白
                Rectangle edit = new Rectangle(e.Bounds.Left + 1, e.Bounds.Top,
                    Math.Max(0, e.Bounds.Width - 2), e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, comboBoxModel.Text, comboBoxModel.Font, edit,
                    (e.State & DrawItemState.Disabled) != 0 ? SystemColors.GrayText : comboBoxModel.ForeColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                return;
            }
            // An index of -1 occurs when there is no item to draw, so only the focus rectangle is
            // drawn.
            if (e.Index < 0 || e.Index >= comboBoxModel.Items.Count)
            {
                e.DrawFocusRectangle();
                return;
            }
            bool selected = (e.State & DrawItemState.Selected) != 0;
            string name = comboBoxModel.Items[e.Index].ToString();
            // If the codes list is shorter than the items, the item is drawn without a prefix.
            string code = e.Index < modelConfigCodes.Count ? modelConfigCodes[e.Index] : "";
            int x = e.Bounds.Left + 2;
            if (code.Length > 0)
            {
                string codePart = code + "：";
                // Measured with NoPadding to match the draw call, so the name starts directly
                // after the colon once x has moved by this width.
                Size szCode = TextRenderer.MeasureText(e.Graphics, codePart, comboBoxModel.Font,
                    new Size(int.MaxValue, e.Bounds.Height), TextFormatFlags.NoPadding);
                TextRenderer.DrawText(e.Graphics, codePart, comboBoxModel.Font,
                    new Rectangle(x, e.Bounds.Top, szCode.Width, e.Bounds.Height),
                    selected ? SystemColors.HighlightText : Color.Red,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += szCode.Width;
            }
            // The name fills whatever width remains and is cut with an ellipsis. Math.Max keeps
            // the width at zero when a long prefix has already used up the row.
            TextRenderer.DrawText(e.Graphics, name, comboBoxModel.Font,
                new Rectangle(x, e.Bounds.Top, Math.Max(0, e.Bounds.Right - x), e.Bounds.Height),
                selected ? SystemColors.HighlightText : comboBoxModel.ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            e.DrawFocusRectangle();
        }

        // 选中配置档里的型号：套用它的功能标志、数量、产品型号，并记为默认
        private void comboBoxModel_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Set while the import handler fills the list, so the programmatic selection neither
            // applies flags mid-fill nor writes Default back to the file.
            if (loadingModelConfig) return;
            int idx = comboBoxModel.SelectedIndex;
            if (idx < 0) return;
            ApplyModelFlags(idx);
            SyncCountBoxFromModel();
            UpdateProductCodeDisplay();
            // idx 0 is written as Default 1. Every user selection goes to disk at once, and file
            // errors here are not caught.
            SaveModelConfigDefault(idx + 1);
        }

        // 手动输入型号时刷新产品型号显示
        private void comboBoxModel_TextChanged(object sender, EventArgs e)
        {
            // Also fires when a selection changes the text, so the label follows both typing and
            // picking.
            UpdateProductCodeDisplay();
        }

        /// <summary>
        /// Switching import on loads the config and turns the combo into a fixed list. Switching it
        /// off makes the combo editable again and empties it.
        /// </summary>
        private void checkBoxImportModel_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBoxImportModel.Checked)
            {
                try
                {
                    if (!LoadModelConfig())
                    {
                        MessageBox.Show("配置档 " + MODEL_CONFIG_FILE + " 里没有可用的电池型号。", "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        // Setting Checked to false re-enters this handler through the else branch
                        // and resets the combo before this return runs.
                        checkBoxImportModel.Checked = false;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("读取配置档 " + MODEL_CONFIG_FILE + " 失败：" + ex.Message, "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    checkBoxImportModel.Checked = false;
                    return;
                }

                // The finally block clears the guard even if filling the list throws, so later
                // selections are not silently ignored.
                loadingModelConfig = true;
                try
                {
                    comboBoxModel.Items.Clear();
                    comboBoxModel.Items.AddRange(modelConfigNames.ToArray());
                    // DropDownList allows only loaded names, which keeps SelectedIndex valid for
                    // the parallel lists.
                    comboBoxModel.DropDownStyle = ComboBoxStyle.DropDownList;
                    int defaultIndex = modelConfigDefault - 1;
                    // A stored default beyond the list falls back to the first model: with Default
                    // 7 and three models, 6 is not below 3, so index 0 is used.
                    comboBoxModel.SelectedIndex = (defaultIndex >= 0 && defaultIndex < comboBoxModel.Items.Count) ? defaultIndex : 0;
                }
                finally
                {
                    loadingModelConfig = false;
                }
                // These steps run explicitly because the guarded SelectedIndexChanged skipped
                // them. Default is not rewritten here.
                ApplyModelFlags(comboBoxModel.SelectedIndex);
                SyncCountBoxFromModel();
                RefreshModelDropDownWidth();
                UpdateProductCodeDisplay();
            }
            else
            {
                loadingModelConfig = true;
                try
                {
                    // Only the combo is emptied; the loaded model lists stay in memory.
                    comboBoxModel.DropDownStyle = ComboBoxStyle.DropDown;
                    comboBoxModel.Items.Clear();
                    comboBoxModel.Text = "";
                }
                finally
                {
                    loadingModelConfig = false;
                }
                // Undoes the read-only state that SyncCountBoxFromModel set, so the count can be
                // typed again.
                richTextBox4.ReadOnly = false;
                richTextBox4.Enabled = true;
                RefreshModelDropDownWidth();
                UpdateProductCodeDisplay();
            }
        }

        /// <summary>
        /// Each call runs the blocks below in order, so one call can start a stage and poll it at
        /// once. For example, fgisp 1 sends ISP and moves to 17, and the 17 block polls in the same
        /// call. Waits are counted in calls up to USB_HB_PROBE_TIMEOUT. fgRTC 1 skips the
        /// cell-count check and stops after RTC. When fgisp is 0 and the counts match, the only
        /// effect is locking the four cell boxes.
        /// </summary>
        private void autoupdatamode()
        {
            byte modelLen = 0;
            // Without a model, and outside RTC-only mode, the run is abandoned: fgisp returns to 0
            // and the operator is told.
            if (BatModel == null && fgRTC == 0)
            {
                fgisp = 0;
                if (checkBoxTelleRaSN.Checked || checkBoxEnableMES.Checked)
                {
                    FocusWholeMachineSn();
                }
                MessageBox.Show("电池编号数量不对", "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // Counts the cell boxes holding more than two characters. With batnumber 2 and boxes
            // "AB123", "CD456", "", "", the count is 2 and the run proceeds. An empty model forces
            // -1 so the count never matches. In RTC-only mode the count stays 0 and is bypassed.
            int batdatnumber = 0;
            if (fgRTC == 0)
            {
                modelLen = (byte)BatModel.Length;
                byte tem1 = (byte)richTextBox3.TextLength;
                byte tem2 = (byte)richTextBox5.TextLength;
                byte tem3 = (byte)richTextBox6.TextLength;
                byte tem4 = (byte)richTextBox7.TextLength;
                if (tem1 > 2) batdatnumber++;
                if (tem2 > 2) batdatnumber++;
                if (tem3 > 2) batdatnumber++;
                if (tem4 > 2) batdatnumber++;
                if (modelLen <= 0) batdatnumber = -1;
            }

            if (batdatnumber == batnumber || fgRTC == 1)
            {
                richTextBox3.ReadOnly = true;
                richTextBox5.ReadOnly = true;
                richTextBox6.ReadOnly = true;
                richTextBox7.ReadOnly = true;
                if (fgisp == 1)
                {
                    autoCalAutoStarted = false;
                    autoCalRunCount = 0;
                    progressBar1.Value = 10;
                    // ispcnt 0 marks a fresh run, which gets five ISP attempts and a cleared log;
                    // a retry pass keeps both the remaining budget and the log.
                    if (ispcnt == 0)
                    {
                        ispcnt = 5;
                        richTextBox9.Text = "";
                    }
                    // Clears the receive buffer and the ack flag before sending, so checkIspResp
                    // judges only the reply to this frame; fgbj == 1 is taken as the
                    // acknowledgement.
                    RxClear();
                    rxHexText = null;
                    fgbj = 0;
                    isptimeout = 0;
                    sentusbisp();
                    fgisp = 17;
                }
                // On timeout the ISP stage goes back to fgisp 1 and resends from scratch. Starting
                // from 5, successive timeouts leave 4, 3, 2, 1 and then 0, and the pass that
                // reaches 0 also reports the error in the same call. That makes five sends in
                // total, with ReadyNextScan called after each one.
                if (fgisp == 17)
                {
                    isptimeout++;
                    if (isptimeout <= USB_HB_PROBE_TIMEOUT)
                    {
                        checkIspResp();
                        if (fgbj == 1)
                        {
                            ispcnt = 0;
                            fgisp = 2;
                            Thread.Sleep(50);
                        }
                    }
                    else
                    {
                        if (ispcnt > 0)
                        {
                            ispcnt--;
                            fgisp = 1;
                            if (ispcnt > 0)
                            {
                                richTextBox9.AppendText("ISPMODE ispcnt" + ispcnt + "\r\n");
                            }
                            ReadyNextScan();
                        }
                        if (ispcnt == 0)
                        {
                            fgRTC = 0;
                            fgisp = 0;
                            richTextBox9.AppendText("ISPMODE错误!!\r\n");
                            ReadyNextScan();
                        }
                    }
                }
                // On ISP success the retry counter for the RTC stage is reset, then RTC is sent
                // and the code waits at 33.
                if (fgisp == 2)
                {
                    progressBar1.Value = 20;
                    richTextBox9.AppendText("ISPMODE成功！\r\n");
                    RxClear();
                    rxHexText = null;
                    fgbj = 0;
                    isptimeout = 0;
                    ispNoRespCount = 0;
                    sentusbRTC();
                    fgisp = 33;
                }
                // In RTC-only mode a reply ends the run at 100%. Otherwise it moves on to cycle
                // clear (4) if that box is ticked, or straight to coding (3). Unlike ISP, a
                // timeout resends the same frame through ResendIspFrame: counts 1 and 2 resend,
                // and count 3 fails, so there are three sends at most.
                if (fgisp == 33)
                {
                    isptimeout++;
                    if (isptimeout <= USB_HB_PROBE_TIMEOUT)
                    {
                        checkIspResp();
                        if (fgbj == 1)
                        {
                            if (fgRTC == 1)
                            {
                                fgisp = 0;
                                fgRTC = 0;
                                richTextBox9.AppendText("RTC同步成功！\r\n");
                                RxClear();
                                rxHexText = null;
                                progressBar1.Value = 100;
                                Thread.Sleep(50);
                            }
                            else
                            {
                                richTextBox9.AppendText("RTC同步成功！\r\n");
                                if (checkBoxClearCycle.Checked)
                                {
                                    fgisp = 4;
                                }
                                else
                                {
                                    fgisp = 3;
                                }
                                Thread.Sleep(50);
                            }
                        }
                    }
                    else
                    {
                        ispNoRespCount++;
                        if (ispNoRespCount < 3)
                        {
                            richTextBox9.AppendText("RTC同步无响应，重新发送（第" + ispNoRespCount + "/" + 3 + "次）...\r\n");
                            ResendIspFrame();
                            isptimeout = 0;  // 重新计时，不退回入口N次
                        }
                        else
                        {
                            ispNoRespCount = 0;
                            fgRTC = 0;
                            fgisp = 0;
                            richTextBox9.AppendText("RTC同步错误！!\r\n");
                            ReadyNextScan();
                        }
                    }
                }
                // Runs only when cycle clear was chosen after RTC; on success it continues to
                // coding.
                if (fgisp == 4)
                {
                    progressBar1.Value = 40;
                    RxClear();
                    rxHexText = null;
                    fgbj = 0;
                    isptimeout = 0;
                    ispNoRespCount = 0;
                    sentusbcycleclear();
                    fgisp = 65;
                }
                // Uses the same three-send retry as RTC; giving up here also abandons coding.
                if (fgisp == 65)
                {
                    isptimeout++;
                    if (isptimeout <= USB_HB_PROBE_TIMEOUT)
                    {
                        checkIspResp();
                        if (fgbj == 1)
                        {
                            richTextBox9.AppendText("循环次数清除成功！\r\n");
                            fgisp = 3;
                            Thread.Sleep(50);
                        }
                    }
                    else
                    {
                        ispNoRespCount++;
                        if (ispNoRespCount < 3)
                        {
                            richTextBox9.AppendText("循环次数清除无响应，重新发送（第" + ispNoRespCount + "/" + 3 + "次）...\r\n");
                            ResendIspFrame();
                            isptimeout = 0;  // 重新计时，不退回入口N次
                        }
                        else
                        {
                            ispNoRespCount = 0;
                            fgRTC = 0;
                            fgisp = 0;
                            richTextBox9.AppendText("循环次数清除错误！！\r\n");
                            ReadyNextScan();
                        }
                    }
                }
                // The last write stage; ispNoRespCount is reset again so coding gets its own three
                // sends.
                if (fgisp == 3)
                {
                    progressBar1.Value = 60;
                    RxClear();
                    rxHexText = null;
                    fgbj = 0;
                    isptimeout = 0;
                    ispNoRespCount = 0;
                    sentusbcoding();
                    fgisp = 49;
                }
                // On success the run finishes at 100% and scanning is re-armed before any auto
                // calibration starts. Calibration runs only when USBPortSet is 1.
                if (fgisp == 49)
                {
                    isptimeout++;
                    if (isptimeout <= USB_HB_PROBE_TIMEOUT)
                    {
                        checkIspResp();
                        if (fgbj == 1)
                        {
                            fgRTC = 0;
                            fgisp = 0;
                            progressBar1.Value = 100;
                            richTextBox9.AppendText("电池编号烧写成功！！\r\n");
                            ReadyNextScan();
                            if (checkBoxAutoCal.Checked)
                            {
                                if (USBPortSet == 1)
                                {
                                    StartAutoVoltageCalibration("烧写后");
                                }
                                else
                                {
                                    richTextBox9.AppendText("[自动校准] USB未连接，已跳过电池电压自动校准\r\n");
                                }
                            }
                        }
                    }
                    else
                    {
                        ispNoRespCount++;
                        if (ispNoRespCount < 3)
                        {
                            richTextBox9.AppendText("编号烧写无响应，重新发送（第" + ispNoRespCount + "/" + 3 + "次）...\r\n");
                            ResendIspFrame();
                            isptimeout = 0;  // 重新计时，不退回入口N次
                        }
                        else
                        {
                            ispNoRespCount = 0;
                            fgRTC = 0;
                            fgisp = 0;
                            richTextBox9.AppendText("电池编号烧写错误！！\r\n");
                            ReadyNextScan();
                        }
                    }
                }
            }
            else
            {
                // The number of filled boxes does not match the set count, so the scanned cells
                // are discarded. In SN or MES mode entry restarts at the whole-machine SN box with
                // fgNewPack 1; otherwise it restarts at the first cell box with fgNewPack 0, since
                // the boxes were just cleared. The message is shown after the UI has been reset.
                fgisp = 0;
                if (checkBoxTelleRaSN.Checked || checkBoxEnableMES.Checked)
                {
                    richTextBox3.Text = "";
                    richTextBox5.Text = "";
                    richTextBox6.Text = "";
                    richTextBox7.Text = "";
                    FocusWholeMachineSn();
                    fgNewPack = 1;
                }
                else
                {
                    richTextBox3.ReadOnly = false;
                    richTextBox5.ReadOnly = true;
                    richTextBox6.ReadOnly = true;
                    richTextBox7.ReadOnly = true;
                    richTextBox3.Enabled = true;
                    richTextBox3.ImeMode = ImeMode.Disable;
                    richTextBox3.SelectionStart = this.richTextBox1.Text.Length;
                    richTextBox3.SelectionLength = 0;
                    richTextBox3.Focus();
                    richTextBox3.Text = "";
                    richTextBox5.Text = "";
                    richTextBox6.Text = "";
                    richTextBox7.Text = "";
                    fgNewPack = 0;
                }
                MessageBox.Show("电池编号数量不对", "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
        /// <summary>
        /// Locks every cell box and opens the whole-machine SN box for the next scan.
        /// </summary>
        private void FocusWholeMachineSn()
        {
            richTextBox3.ReadOnly = true;
            richTextBox5.ReadOnly = true;
            richTextBox6.ReadOnly = true;
            richTextBox7.ReadOnly = true;
            richTextBox11.ReadOnly = false;
            richTextBox11.Enabled = true;
            richTextBox11.ImeMode = ImeMode.Disable;
            richTextBox11.SelectionStart = this.richTextBox1.Text.Length;
            richTextBox11.SelectionLength = 0;
            richTextBox11.Focus();
        }
        /// <summary>
        /// Chooses the entry point for the next pack by mode, then sets fgNewPack to 1. The next
        /// Enter in that entry box then trims leftover text and clears the previous pack's cells.
        /// </summary>
        private void ReadyNextScan()
        {
            if (checkBoxTelleRaSN.Checked || checkBoxEnableMES.Checked)
            {
                FocusWholeMachineSn();
            }
            else
            {
                richTextBox3.ReadOnly = false;
                richTextBox5.ReadOnly = true;
                richTextBox6.ReadOnly = true;
                richTextBox7.ReadOnly = true;
                richTextBox11.ReadOnly = true;
                richTextBox3.Enabled = true;
                richTextBox3.ImeMode = ImeMode.Disable;
                richTextBox3.SelectionStart = this.richTextBox1.Text.Length;
                richTextBox3.SelectionLength = 0;
                richTextBox3.Focus();
            }
            fgNewPack = 1;
        }
        /// <summary>
        /// Enter ends an SN scan. For a new pack, the text from the caret to the end is removed.
        /// For example, with the caret at 0 and old text "OLD", scanning "NEW" gives "NEWOLD" with
        /// the caret at 3, which leaves "NEW".
        /// </summary>
        private void richTextBox11_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                if (fgNewPack == 1)
                {
                    int tem = richTextBox11.SelectionStart;
                    richTextBox11.Text = richTextBox11.Text.Remove(tem, richTextBox11.Text.Length - tem);
                    richTextBox3.Text = "";
                    richTextBox5.Text = "";
                    richTextBox6.Text = "";
                    richTextBox7.Text = "";
                    fgNewPack = 0;
                }

                // In MES mode the cell boxes are filled by the query result instead of being
                // scanned. The return therefore skips moving focus to the first cell box, and the
                // key is suppressed so no newline reaches the box.
                if (checkBoxEnableMES.Checked)
                {
                    ClearCellBoxes();
                    StartMesQuery(richTextBox11.Text.Trim());
                    e.SuppressKeyPress = true;
                    return;
                }

                // Without MES, the operator scans cells by hand, so the first cell box is opened
                // and the SN box is locked.
                richTextBox3.Enabled = true;
                richTextBox3.ImeMode = ImeMode.Disable;
                richTextBox3.SelectionStart = this.richTextBox1.Text.Length;
                richTextBox3.SelectionLength = 0;
                richTextBox3.Focus();
                richTextBox3.ReadOnly = false;
                richTextBox11.ReadOnly = true;
                e.SuppressKeyPress = true;
            }
        }
        private void ClearCellBoxes()
        {
            richTextBox3.Text = "";
            richTextBox5.Text = "";
            richTextBox6.Text = "";
            richTextBox7.Text = "";
        }

        // 按整机SN向MES查询电芯SN（后台线程），结果回到界面线程填入 1#~4#
        private void StartMesQuery(string deviceSn)
        {
            // The query runs on a background thread so the UI stays responsive. BeginInvoke hands
            // the result back to the UI thread because MesQueryDone updates controls. Being a
            // background thread, it does not keep the process alive on exit. The config is
            // reloaded for each query.
            SetMesStatus(MesStatusKind.Querying, "MES查询中…");
            richTextBox9.AppendText("[MES] 查询整机SN：" + deviceSn + "\r\n");
            Thread t = new Thread(() =>
            {
                MesQueryResult r = MesClient.QueryCellSns(MesConfig.Load(), deviceSn);
                BeginInvoke(new Action(() => MesQueryDone(r)));
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// A reply counts as a success only when it holds exactly batnumber cell SNs; anything else
        /// is logged as a failure and returns to the next scan. On success the boxes are filled and
        /// the Enter handler of the last cell box is called. That handler arms the write (fgisp 1)
        /// when checkBox1 is ticked, or otherwise re-arms scanning.
        /// </summary>
        private void MesQueryDone(MesQueryResult r)
        {
            if (r.Success && r.CellSns.Length != batnumber)
            {
                r.Success = false;
                r.Message = "MES返回电芯数量(" + r.CellSns.Length + ")与设置的数量(" + batnumber + ")不一致";
            }
            if (!r.Success)
            {
                SetMesStatus(MesStatusKind.Error, "MES查询失败");
                richTextBox9.AppendText("[MES] 查询失败：" + r.Message + "\r\n");
                ReadyNextScan();
                return;
            }
            RichTextBox[] boxes = { richTextBox3, richTextBox5, richTextBox6, richTextBox7 };
            // The length already equals batnumber, which button30 limits to 1..4, so the index
            // stays within the four boxes.
            for (int i = 0; i < r.CellSns.Length; i++) boxes[i].Text = r.CellSns[i];
            SetMesStatus(MesStatusKind.Ok, "MES查询成功");
            richTextBox9.AppendText("[MES] 电芯SN：" + string.Join(";", r.CellSns) + "\r\n");
            // 与在最后一节电芯框按回车相同的下一步
            richTextBox7_KeyDown(richTextBox7, new KeyEventArgs(Keys.Return));
        }

        /// <summary>
        /// Any kind other than Ok, Error or Querying gets the idle colour.
        /// </summary>
        private void SetMesStatus(MesStatusKind kind, string text)
        {
            labelMesStatus.Text = text;
            labelMesStatus.ForeColor = kind == MesStatusKind.Ok ? TestPassColor
                : kind == MesStatusKind.Error ? TestFailColor
                : kind == MesStatusKind.Querying ? Color.Blue : TestIdleColor;
        }

        /// <summary>
        /// The enabled state is saved at once, and ReadyNextScan moves focus to the entry box that
        /// matches the new mode.
        /// </summary>
        private void checkBoxEnableMES_CheckedChanged(object sender, EventArgs e)
        {
            MesConfig cfg = MesConfig.Load();
            cfg.MesEnabled = checkBoxEnableMES.Checked;
            cfg.Save();
            ReadyNextScan();
        }

        private void buttonMesSettings_Click(object sender, EventArgs e)
        {
            using (MesSettingsForm dlg = new MesSettingsForm(MesConfig.Load()))
            {
                // The dialog's Config description is logged only on OK; nothing is logged when it
                // is cancelled.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    richTextBox9.AppendText("MES设置已保存：" + dlg.Config.Describe() + "\r\n");
                }
            }
        }

        /// <summary>
        /// Enter in the first cell box resets the progress bar. For a new pack it trims the text
        /// after the caret and clears the other cells; only this box and the SN box do that
        /// trimming. With more than one cell, only box 5 is made editable next. Otherwise every box
        /// is locked and the write is armed, or scanning is re-armed.
        /// </summary>
        private void richTextBox3_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                progressBar1.Value = 0;
                if (fgNewPack == 1)
                {
                    int tem = richTextBox3.SelectionStart;
                    richTextBox3.Text = richTextBox3.Text.Remove(tem, richTextBox3.Text.Length - tem);
                    richTextBox5.Text = "";
                    richTextBox6.Text = "";
                    richTextBox7.Text = "";
                    fgNewPack = 0;
                }

                if (batnumber > 1)
                {
                    richTextBox5.Enabled = true;
                    richTextBox5.ImeMode = ImeMode.Disable;
                    richTextBox5.SelectionStart = this.richTextBox1.Text.Length;
                    richTextBox5.SelectionLength = 0;
                    richTextBox5.Focus();
                    richTextBox3.ReadOnly = true;
                    richTextBox5.ReadOnly = false;
                    richTextBox6.ReadOnly = true;
                    richTextBox7.ReadOnly = true;
                }
                else
                {
                    fgisp = 0;
                    richTextBox3.ReadOnly = true;
                    richTextBox5.ReadOnly = true;
                    richTextBox6.ReadOnly = true;
                    richTextBox7.ReadOnly = true;
                    // fgisp 1 is picked up by the next autoupdatamode call, which starts the ISP
                    // stage.
                    if (checkBox1.Checked == true)
                        fgisp = 1;
                    else
                        ReadyNextScan();
                }
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Same pattern as the first box: it advances to box 6 only when more than two cells are
        /// set, and otherwise ends entry.
        /// </summary>
        private void richTextBox5_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                if (batnumber > 2)
                {
                    richTextBox6.Enabled = true;
                    richTextBox6.ImeMode = ImeMode.Disable;
                    richTextBox6.SelectionStart = this.richTextBox1.Text.Length;
                    richTextBox6.SelectionLength = 0;
                    richTextBox6.Focus();
                    richTextBox3.ReadOnly = true;
                    richTextBox5.ReadOnly = true;
                    richTextBox6.ReadOnly = false;
                    richTextBox7.ReadOnly = true;
                }
                else
                {
                    fgisp = 0;
                    richTextBox3.ReadOnly = true;
                    richTextBox5.ReadOnly = true;
                    richTextBox6.ReadOnly = true;
                    richTextBox7.ReadOnly = true;
                    if (checkBox1.Checked == true)
                        fgisp = 1;
                    else
                        ReadyNextScan();
                }
                e.SuppressKeyPress = true;
            }
        }
        /// <summary>
        /// Advances to box 7 only for four cells, and otherwise ends entry.
        /// </summary>
        private void richTextBox6_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                if (batnumber > 3)
                {
                    richTextBox7.Enabled = true;
                    richTextBox7.ImeMode = ImeMode.Disable;
                    richTextBox7.SelectionStart = this.richTextBox1.Text.Length;
                    richTextBox7.SelectionLength = 0;
                    richTextBox7.Focus();
                    richTextBox3.ReadOnly = true;
                    richTextBox5.ReadOnly = true;
                    richTextBox6.ReadOnly = true;
                    richTextBox7.ReadOnly = false;
                }
                else
                {
                    fgisp = 0;
                    richTextBox3.ReadOnly = true;
                    richTextBox5.ReadOnly = true;
                    richTextBox6.ReadOnly = true;
                    richTextBox7.ReadOnly = true;
                    if (checkBox1.Checked == true)
                        fgisp = 1;
                    else
                        ReadyNextScan();
                }
                e.SuppressKeyPress = true;
            }
        }
        /// <summary>
        /// The fourth box is always the last one, so Enter here always ends entry. MesQueryDone
        /// also calls it to start the same next step.
        /// </summary>
        private void richTextBox7_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                fgisp = 0;
                richTextBox3.ReadOnly = true;
                richTextBox5.ReadOnly = true;
                richTextBox6.ReadOnly = true;
                richTextBox7.ReadOnly = true;
                e.SuppressKeyPress = true;
                if (checkBox1.Checked == true)
                    fgisp = 1;
                else
                    ReadyNextScan();
            }
        }

        /// <summary>
        /// fgModelSet toggles the button between Set and Cancel. Cancel unlocks the model, and
        /// unlocks the count only outside import mode, because there the count comes from the
        /// config. It also clears and disables every cell box.
        /// </summary>
        private void button30_Click(object sender, EventArgs e)
        {
            try
            {
                if (fgModelSet == 1)
                {
                    richTextBox4.Enabled = !checkBoxImportModel.Checked;
                    comboBoxModel.Enabled = true;
                    button30.Text = "设置";
                    fgModelSet = 0;
                    richTextBox3.Text = "";
                    richTextBox5.Text = "";
                    richTextBox6.Text = "";
                    richTextBox7.Text = "";
                    progressBar1.Value = 0;
                    richTextBox3.Enabled = false;
                    richTextBox5.Enabled = false;
                    richTextBox6.Enabled = false;
                    richTextBox7.Enabled = false;
                }
                else if (fgModelSet == 0)
                {
                    // A non-numeric count makes int.Parse throw FormatException, which is caught
                    // below.
                    int count = int.Parse(richTextBox4.Text);
                    BatModel = comboBoxModel.Text;
                    // batnumber is zeroed and BatModel updated before any check, so a failed check
                    // leaves batnumber at 0 with the new model name.
                    batnumber = 0;
                    richTextBox3.Text = "";
                    richTextBox5.Text = "";
                    richTextBox6.Text = "";
                    richTextBox7.Text = "";
                    progressBar1.Value = 0;
                    if (USBPortSet == 0)
                    {
                        MessageBox.Show("没有连接移动电源USB模式", "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }
                    // Model names shorter than three characters are refused as not set.
                    if (string.IsNullOrEmpty(BatModel) || BatModel.Length < 3)
                    {
                        MessageBox.Show("电池型号没有设置", "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }
                    // The count must lie in 1..4 to match the four cell boxes.
                    if (count > 4 || count <= 0)
                    {
                        MessageBox.Show("最多设置4个编号", "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    else
                    {
                        fgisp = 0;
                        batnumber = count;
                        richTextBox9.Enabled = true;
                        button30.Text = "取消";
                        richTextBox9.AppendText("设置成功！！\r\n");
                        richTextBox4.Enabled = false;
                        comboBoxModel.Enabled = false;
                        fgModelSet = 1;
                        // Enables one cell box per cell. In SN or MES mode the whole-machine SN
                        // box gets focus; otherwise the first cell box does.
                        if (batnumber > 0)
                        {
                            fgNewPack = 0;
                            richTextBox3.Enabled = true;
                            richTextBox3.ImeMode = ImeMode.Disable;
                            richTextBox5.Enabled = batnumber > 1;
                            richTextBox5.ImeMode = ImeMode.Disable;
                            richTextBox6.Enabled = batnumber > 2;
                            richTextBox6.ImeMode = ImeMode.Disable;
                            richTextBox7.Enabled = batnumber > 3;
                            richTextBox7.ImeMode = ImeMode.Disable;
                            if (checkBoxTelleRaSN.Checked || checkBoxEnableMES.Checked)
                            {
                                richTextBox11.Enabled = true;
                                richTextBox11.ReadOnly = false;
                                richTextBox11.Text = "";
                                richTextBox11.SelectionStart = 0;
                                richTextBox11.SelectionLength = 0;
                                richTextBox11.Focus();
                            }
                            else
                            {
                                richTextBox3.SelectionStart = this.richTextBox1.Text.Length;
                                richTextBox3.SelectionLength = 0;
                                richTextBox3.Focus();
                            }
                        }
                        else
                        {
                            richTextBox3.Enabled = false;
                            richTextBox5.Enabled = false;
                            richTextBox6.Enabled = false;
                            richTextBox7.Enabled = false;
                        }
                        richTextBox5.ReadOnly = true;
                        richTextBox6.ReadOnly = true;
                        richTextBox7.ReadOnly = true;
                        // A model typed by hand, rather than picked from the config, can be saved
                        // to the config file.
                        if (!checkBoxImportModel.Checked)
                        {
                            PromptAddModelToConfig(BatModel, batnumber);
                        }
                    }
                }
            }
            catch (FormatException)
            {
                // After a bad count the inputs are unlocked again; fgModelSet stays 0, so the
                // button still acts as Set.
                richTextBox4.Enabled = !checkBoxImportModel.Checked;
                comboBoxModel.Enabled = true;
                MessageBox.Show("最多设置4个编号", "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
    }
}
