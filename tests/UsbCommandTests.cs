/*
 * Exercises the USB command buttons of the main form against a unit whose behaviour is set by the
 * string given to FormDriver and can be changed mid-test with SetUnit. Each test clicks a button
 * and waits for the form to go idle. It then checks the USB log, the progress bars, the dialogs
 * shown and the unit's own log.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace dornevel.Tests
{
    public class UsbCommandTests
    {
        [Fact]
        public void SetCycleCountSendsItsFrameAndSucceeds()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = new FormDriver())
                {
                    d.Ctl<TextBox>("txtCycleCount").Text = "300";
                    d.Click("buttonSetCycleCount");
                    Assert.True(d.WaitIdle(10000));
                    Assert.Contains("设置循环次数 成功！！", d.UsbLog);
                    // progressBar2 reaching 100 marks the command as finished.
                    Assert.Equal(100, d.Ctl<ProgressBar>("progressBar2").Value);
                    byte xor = 0;
                    // The expected frame ends in the XOR of its nine bytes. 300 is 0x012C, so the
                    // count is sent low byte first as 2C 01.
                    foreach (byte b in new byte[] { 0xA5, 0x55, 0x55, 0xA5, 0x45, 0x53, 0x0A, 0x2C, 0x01 }) xor ^= b;
                    Assert.Contains("RX A5 55 55 A5 45 53 0A 2C 01 " + xor.ToString("X2"), FormDriver.UnitLog());
                    Assert.Contains("循环次数 300", FormDriver.UnitLog());
                }
            });
        }

        [Fact]
        public void BadCycleCountOrSpecialValueIsRefused()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = new FormDriver())
                {
                    d.Ctl<TextBox>("txtCycleCount").Text = "abc";
                    d.Click("buttonSetCycleCount");
                    // "abc" is not a number and 70000 is above 65535, the most two bytes can hold.
                    // Both must be refused with the same prompt.
                    d.Ctl<TextBox>("txtCycleCount").Text = "70000";
                    d.Click("buttonSetCycleCount");
                    d.Ctl<TextBox>("txtSpecialValue").Text = "1G";
                    d.Click("buttonSetSpecialValue");
                    // The three dialogs arrive in click order: indexes 0 and 1 are the two
                    // cycle-count refusals and index 2 is the special value.
                    Assert.True(FormDriver.Pump(() => d.Dialogs.Count == 3, 3000));
                    Assert.Contains("循环次数请填写", d.Dialogs[0]);
                    Assert.Contains("循环次数请填写", d.Dialogs[1]);
                    Assert.Contains("特殊协议值请填写", d.Dialogs[2]);
                    // fgUSBCmd being back at 0 and no RX in the unit log show that no frame went
                    // out for any of the three clicks.
                    Assert.Equal(0, (int)d.Get("fgUSBCmd"));
                    Assert.DoesNotContain("RX", FormDriver.UnitLog());
                }
            });
        }

        [Fact]
        public void ReadCheckSumShowsTheUnitsValue()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = new FormDriver())
                {
                    d.Click("buttonReadCheckSum");
                    Assert.True(d.WaitIdle(10000));
                    // The unit logs its checksum as eight upper-case hex digits. If the pattern is
                    // missing, Value is empty and the length check fails.
                    string sum = Regex.Match(FormDriver.UnitLog(), "CheckSum ([0-9A-F]{8})").Groups[1].Value;
                    Assert.Equal(8, sum.Length);
                    Assert.Equal(sum, d.Ctl<TextBox>("txtCheckSum").Text);
                    Assert.Contains("CheckSum=" + sum, d.UsbLog);
                }
            });
        }

        [Fact]
        public void ClockOnlySyncNeedsNoModel()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = new FormDriver())
                {
                    d.Click("buttonRTC");
                    Assert.True(d.WaitIdle(10000));
                    Assert.Contains("RTC同步成功", d.Log);
                    Assert.Equal(100, d.Ctl<ProgressBar>("progressBar1").Value);
                    // The RTC button alone writes no number and raises no dialog, even though no
                    // model is set.
                    Assert.DoesNotContain("编号", FormDriver.UnitLog());
                    Assert.Empty(d.Dialogs);
                }
            });
        }

        [Fact]
        public void SilentUnitEndsACommandInItsFailureLine()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = new FormDriver("mode=silent"))
                {
                    d.Click("buttonEraseData");
                    Assert.True(d.WaitIdle(20000));
                    Assert.Contains("擦除重置所有通用数据 失败", d.UsbLog);
                    Assert.Equal(0, d.Ctl<ProgressBar>("progressBar2").Value);
                }
            });
        }

        [Fact]
        public void SampleWithZeroIicIsNotCountedAndTheRunFails()
        {
            FormDriver.Run(() =>
            {
                // With iic=0 the CAL formula has nothing to divide by, so the single sample is
                // rejected and no CAL is written.
                using (FormDriver d = new FormDriver("mode=normal\niic=0"))
                {
                    d.Ctl<TextBox>("txtCalSampleCount").Text = "1";
                    d.Click("btnCalibrateVoltage");
                    Assert.True(d.WaitIdle(20000));
                    Assert.Contains("1次内未收集到1个有效值", d.UsbLog);
                    // Exactly one dialog is expected: the offer to erase the fault records and
                    // calibrate again.
                    Assert.Contains("擦除所有异常记录后重新校准", Assert.Single(d.Dialogs));
                    Assert.DoesNotContain("CAL ", FormDriver.UnitLog());
                }
            });
        }

        [Fact]
        public void FailedCalibrationOffersEraseThenCalibratesAgain()
        {
            FormDriver.Run(() =>
            {
                using (FormDriver d = new FormDriver("mode=silent"))
                {
                    d.Answer = f =>
                    {
                        FormDriver.SetUnit("mode=normal");   // 设备恢复应答后再答“是”
                        return DialogResult.Yes;
                    };
                    d.Ctl<TextBox>("txtCalSampleCount").Text = "1";
                    d.Click("btnCalibrateVoltage");
                    // The silent unit must first fail the calibration before either offer appears,
                    // which is why the poll is the longer 40 s.
                    Assert.True(FormDriver.Pump(() => d.UsbLog.Contains("CAL校准值写入成功"), 40000));
                    // Both dialogs get Yes from d.Answer: the first starts the erase and the
                    // second starts the new calibration.
                    Assert.Equal(2, d.Dialogs.Count);
                    Assert.Contains("擦除所有异常记录后重新校准", d.Dialogs[0]);
                    Assert.Contains("是否立即重新校准电压", d.Dialogs[1]);
                    Assert.Contains("擦除所有异常记录", FormDriver.UnitLog());
                    // The median reported in the USB log must be the same CAL value that the unit
                    // received.
                    string median = Regex.Match(d.UsbLog, "中位数CAL=(\\d+)").Groups[1].Value;
                    Assert.NotEqual("", median);
                    Assert.Contains("CAL " + median, FormDriver.UnitLog());
                }
            });
        }
    }
}
