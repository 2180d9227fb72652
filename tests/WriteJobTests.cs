/*
 * Runs the number write end to end against the unit. A model is typed or imported, cell SNs are
 * scanned into the cell boxes, and the form enters ISP mode, syncs the clock and writes the
 * number. The unit logs that number as a cell count followed by ';'-joined fields. Further cases
 * cover a silent unit, an absent unit and voltage calibration.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace dornevel.Tests
{
    public class WriteJobTests
    {
        [Fact]
        public void TypedModelTwoCellsIsWrittenToTheUnit()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = new FormDriver())
                {
                    // The unit is connected from the start, and the log reports this before
                    // anything is clicked.
                    Assert.Contains("移动电源USB已连接", d.Log);
                    d.SetTypedModel("ABC-123", 2);
                    d.Scan("richTextBox3", "CELL0001");
                    d.Scan("richTextBox5", "CELL0002");
                    // No button is pressed here: scanning the second cell SN is enough to run the
                    // whole write.
                    Assert.True(d.WaitIdle(10000));
                    Assert.Contains("ISPMODE成功", d.Log);
                    Assert.Contains("RTC同步成功", d.Log);
                    Assert.Contains("电池编号烧写成功", d.Log);
                    Assert.Equal(100, d.Ctl<ProgressBar>("progressBar1").Value);
                    string unit = FormDriver.UnitLog();
                    Assert.Contains("进入ISP模式", unit);
                    Assert.Contains("时钟 20", unit);
                    // The fields are the model followed by the cells in box order.
                    Assert.Contains("编号 2节 ABC-123;CELL0001;CELL0002", unit);
                }
            });
        }

        [Fact]
        public void ChineseModelFromTheConfigIsWrittenWhole()
        {
            FormDriver.Run(() =>
            {
                // A single entry with the auto-write flag, selected by <Default><1>. Its name is
                // not ASCII, so the test checks that the name reaches the unit intact.
                File.WriteAllText(ModelConfigTests.ConfigPath, "<Default><1>\r\n<Battery_Model><锂电-X1><1><L1><自动烧写>\r\n");
                using (FormDriver d = new FormDriver())
                {
                    d.Ctl<CheckBox>("checkBoxImportModel").Checked = true;
                    // Clicking button30 applies the imported model before the scan.
                    d.Click("button30");
                    d.Scan("richTextBox3", "CN0001");
                    Assert.True(d.WaitIdle(10000));
                    Assert.Contains("电池编号烧写成功", d.Log);
                    Assert.Contains("编号 1节 锂电-X1;CN0001", FormDriver.UnitLog());
                    Assert.Empty(d.Dialogs);
                }
            });
        }

        [Fact]
        public void TelleRaFrameCarriesWholeUnitSnAndMergedNumbers()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = new FormDriver())
                {
                    d.Ctl<CheckBox>("checkBoxTelleRaSN").Checked = true;
                    d.SetTypedModel("TR-200", 2);
                    d.Scan("richTextBox11", "SN20261214");
                    d.Scan("richTextBox3", "CELLA001");
                    d.Scan("richTextBox5", "CELLA002");
                    Assert.True(d.WaitIdle(10000));
                    Assert.Contains("电池编号烧写成功", d.Log);
                    // With checkBoxTelleRaSN ticked, the whole-unit SN from richTextBox11 is
                    // written first, and the count reads 1节 even though two cells follow.
                    Assert.Contains("编号 1节 SN20261214;TR-200;CELLA001;CELLA002", FormDriver.UnitLog());
                }
            });
        }

        [Fact]
        public void SilentUnitEndsInIspModeError()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = new FormDriver("mode=silent"))
                {
                    d.SetTypedModel("ABC-123", 1);
                    d.Scan("richTextBox3", "CELL0001");
                    Assert.True(d.WaitIdle(40000));
                    // The silent unit makes the form retry ISP mode, logging the count, before it
                    // reports the error; the clock is never synced after that.
                    Assert.Contains("ISPMODE ispcnt1", d.Log);
                    Assert.Contains("ISPMODE错误!!", d.Log);
                    Assert.DoesNotContain("RTC同步成功", d.Log);
                }
            });
        }

        [Fact]
        public void AbsentUnitRefusesTheSetting()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = new FormDriver("mode=absent"))
                {
                    Assert.Contains("移动电源USB未连接", d.Log);
                    d.Ctl<ComboBox>("comboBoxModel").Text = "ABC-123";
                    d.Ctl<RichTextBox>("richTextBox4").Text = "2";
                    // With no unit attached, applying a typed model through button30 is refused
                    // with a dialog instead of leading to a write.
                    d.Click("button30");
                    Assert.True(FormDriver.Pump(() => d.Dialogs.Count > 0, 3000));
                    Assert.Contains("没有连接移动电源USB模式", d.Dialogs[0]);
                }
            });
        }

        [Fact]
        public void ManualCalibrationWritesTheMedianAsCal()
        {
            FormDriver.Run(() =>
            {
                // 新CAL = ADC * CAL / IIC = 1200 * 4000 / 1000
                using (FormDriver d = new FormDriver("mode=normal\nadc=1200\niic=1000\ncal=4000"))
                {
                    // All three samples give 4800 from the unit's fixed values, so their median is
                    // 4800 as well.
                    d.Ctl<TextBox>("txtCalSampleCount").Text = "3";
                    d.Click("btnCalibrateVoltage");
                    Assert.True(d.WaitIdle(20000));
                    Assert.Contains("第3/3次采样", d.UsbLog);
                    Assert.Contains("3次采样完成，中位数CAL=4800", d.UsbLog);
                    Assert.Contains("CAL校准值写入成功", d.UsbLog);
                    Assert.Contains("CAL 4800", FormDriver.UnitLog());
                    Assert.Empty(d.Dialogs);
                }
            });
        }
    }
}
