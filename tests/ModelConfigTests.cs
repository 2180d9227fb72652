/*
 * Checks how the main form reads and rewrites its battery model file, whose path is taken from
 * Form1 by reflection. Each test writes the file first. It then either ticks checkBoxImportModel
 * to load the file, or types a model and clicks button30 to add an entry. Results are read back
 * from the controls and from the rewritten file.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace dornevel.Tests
{
    public class ModelConfigTests
    {
        internal static string ConfigPath
        {
            // ModelConfigPath is a non-public static property, so it can only be read through
            // reflection. WriteJobTests uses this path as well.
            get { return (string)typeof(Form1).GetProperty("ModelConfigPath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        /// <summary>
        /// Each model line holds the name, cell count, product code and then flag words. The
        /// default line holds the 1-based number of the selected entry. As the tests show, 自动烧写
        /// ticks checkBox1, 产测SN ticks checkBoxTelleRaSN, 清除循环次数 ticks checkBoxClearCycle and 自动校准
        /// ticks checkBoxAutoCal.
        /// </summary>
        const string TwoModels =
            "<Default><1>\r\n" +
            "<Battery_Model><AAA-1><2><PC01><自动烧写>\r\n" +
            "<Battery_Model><BBB-2><3><PC02><产测SN><清除循环次数>\r\n";

        [Fact]
        public void ChoosingAModelAppliesItsEntryAndBecomesTheDefault()
        {
            FormDriver.Run(() =>
            {
                File.WriteAllText(ConfigPath, TwoModels);
                using (FormDriver d = new FormDriver())
                {
                    ComboBox combo = d.Ctl<ComboBox>("comboBoxModel");
                    d.Ctl<CheckBox>("checkBoxImportModel").Checked = true;
                    // Ticking the import box loads the names in file order. <Default><1> selects
                    // AAA-1, whose auto-write flag ticks checkBox1.
                    Assert.Equal(new[] { "AAA-1", "BBB-2" }, combo.Items.Cast<string>().ToArray());
                    Assert.True(d.Ctl<CheckBox>("checkBox1").Checked);
                    // Choosing BBB-2 sets every flag from that entry alone, so checkBox1 goes off
                    // and checkBoxAutoCal stays off.
                    combo.SelectedIndex = 1;
                    Assert.False(d.Ctl<CheckBox>("checkBox1").Checked);
                    Assert.True(d.Ctl<CheckBox>("checkBoxTelleRaSN").Checked);
                    Assert.True(d.Ctl<CheckBox>("checkBoxClearCycle").Checked);
                    Assert.False(d.Ctl<CheckBox>("checkBoxAutoCal").Checked);
                    RichTextBox count = d.Ctl<RichTextBox>("richTextBox4");
                    Assert.Equal("3", count.Text);
                    Assert.True(count.ReadOnly);
                    Label code = d.Ctl<Label>("labelProductCode");
                    Assert.Equal("PC02", code.Text);
                    Assert.Equal(System.Drawing.Color.Red, code.ForeColor);
                    // Index 1 is the second entry, so the default line is rewritten with 2.
                    Assert.Contains("<Default><2>", File.ReadAllText(ConfigPath));

                    // 取消勾选再勾选：选中的是上次选的型号
                    d.Ctl<CheckBox>("checkBoxImportModel").Checked = false;
                    d.Ctl<CheckBox>("checkBoxImportModel").Checked = true;
                    Assert.Equal(1, combo.SelectedIndex);
                    Assert.Empty(d.Dialogs);
                }
            });
        }

        [Fact]
        public void TypedModelAddedThroughTheDialogBecomesTheLastEntryAndDefault()
        {
            FormDriver.Run(() =>
            {
                File.WriteAllText(ConfigPath, TwoModels);
                using (FormDriver d = new FormDriver())
                {
                    d.Answer = f =>
                    {
                        // The answer fills the product-code dialog's first TextBox with PC09 and
                        // accepts it.
                        f.Controls.OfType<TextBox>().First().Text = "PC09";
                        return DialogResult.OK;
                    };
                    d.Ctl<ComboBox>("comboBoxModel").Text = "CCC-3";
                    d.Ctl<RichTextBox>("richTextBox4").Text = "2";
                    d.Ctl<CheckBox>("checkBoxAutoCal").Checked = true;
                    d.Click("button30");
                    Assert.True(FormDriver.Pump(() => d.Log.Contains("已加入配置档"), 3000));
                    string[] lines = File.ReadAllLines(ConfigPath);
                    Assert.Equal("<Battery_Model><CCC-3><2><PC09><自动校准>", lines.Last());
                    // CCC-3 follows the two entries of TwoModels, so the default line now holds 3.
                    // The ticked checkBoxAutoCal was written as the 自动校准 flag.
                    Assert.Equal("<Default><3>", lines[0]);
                    Assert.Equal("PC09", d.Ctl<Label>("labelProductCode").Text);
                }
            });
        }

        [Fact]
        public void OldLayoutLineLoadsWithNoCodeAndItsFlag()
        {
            FormDriver.Run(() =>
            {
                // In the older layout the flag follows the cell count directly with no product
                // code, and it is still read as a flag.
                File.WriteAllText(ConfigPath, "<Battery_Model><OLD-1><1><清除循环次数>\r\n");
                using (FormDriver d = new FormDriver())
                {
                    d.Ctl<CheckBox>("checkBoxImportModel").Checked = true;
                    Assert.Equal("OLD-1", d.Ctl<ComboBox>("comboBoxModel").Text);
                    Assert.True(d.Ctl<CheckBox>("checkBoxClearCycle").Checked);
                    Assert.Equal("—", d.Ctl<Label>("labelProductCode").Text);
                    Assert.Equal("1", d.Ctl<RichTextBox>("richTextBox4").Text);
                }
            });
        }

        [Fact]
        public void ConfigWithNoValidModelLeavesImportUnticked()
        {
            FormDriver.Run(() =>
            {
                // Neither line is usable: X-9 claims 9 cells and Y-1 has no count, so the file has
                // no model to import.
                File.WriteAllText(ConfigPath, "<Default><1>\r\n<Battery_Model><X-9><9>\r\n<Battery_Model><Y-1>\r\n");
                using (FormDriver d = new FormDriver())
                {
                    d.Ctl<CheckBox>("checkBoxImportModel").Checked = true;
                    // The box unticks itself only after the warning, so the test polls for that
                    // instead of checking at once.
                    Assert.True(FormDriver.Pump(() => !d.Ctl<CheckBox>("checkBoxImportModel").Checked, 3000));
                    Assert.Contains("没有可用的电池型号", string.Join("\n", d.Dialogs));
                    // The combo stays an editable DropDown, so a model can still be typed.
                    Assert.Equal(ComboBoxStyle.DropDown, d.Ctl<ComboBox>("comboBoxModel").DropDownStyle);
                }
            });
        }
    }
}
