/*
 * Runs a whole write over a serial port. socat links two pseudo-terminals, standin.exe answers on
 * one end and the form opens the other. The test expects a bad port name to raise a dialog, the
 * write to send the ISP, RTC and clear-cycle frames with both unit logs showing the results, and a
 * second click to close the port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace dornevel.Tests
{
    public class SerialTests
    {
        [Fact]
        public void WriteSequenceGoesOverTheOpenPort()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dornevel-serial-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string a = Path.Combine(dir, "ttyA");
            string b = Path.Combine(dir, "ttyB");
            // socat creates ttyA and ttyB as links to a pair of raw ptys without echo, so bytes
            // written on one end are read unchanged on the other.
            ProcessStartInfo psi = new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + a + " pty,raw,echo=0,link=" + b);
            psi.UseShellExecute = false;
            Process socat = Process.Start(psi);
            try
            {
                // The links appear some time after socat starts, so the test waits up to 5 s for
                // both.
                Assert.True(FormDriver.Pump(() => File.Exists(a) && File.Exists(b), 5000));
                // standin.exe is given ttyB and the temp directory, where it writes the
                // unit_standin.log read further down.
                using (new StandInProcess("serial \"" + b + "\" \"" + dir + "\""))
                {
                    FormDriver.Run(() =>
                    {
                        using (FormDriver d = new FormDriver())
                        {
                            RichTextBox serialLog = d.Ctl<RichTextBox>("richTextBox2");
                            // A path that does not exist must fail to open and raise exactly one
                            // dialog.
                            d.Ctl<ComboBox>("comboBoxSerialPort").Text = Path.Combine(dir, "none");
                            d.Click("buttonSerialPort");
                            Assert.True(FormDriver.Pump(() => d.Dialogs.Count == 1, 3000));
                            Assert.Contains("打开串口失败", d.Dialogs[0]);
                            d.Ctl<ComboBox>("comboBoxSerialPort").Text = a;
                            d.Click("buttonSerialPort");
                            Assert.Contains("[串口] 已打开", serialLog.Text);

                            d.Ctl<CheckBox>("checkBoxClearCycle").Checked = true;
                            d.SetTypedModel("SER-1", 1);
                            d.Scan("richTextBox3", "CELLS001");
                            Assert.True(d.WaitIdle(15000));
                            Assert.Contains("[串口] 发送ISPMODE | HEX=45 45 53 4F 4E 49 53 50", serialLog.Text);
                            // Only the leading bytes of the RTC frame are compared; whatever
                            // follows them is not checked.
                            Assert.Contains("[串口] 发送RTC同步 | HEX=A5 A5 5A 5A 45 53 0E", serialLog.Text);
                            // The two count bytes are 00 00, which agrees with the "循环次数 0" line
                            // expected in unit_standin.log.
                            Assert.Contains("[串口] 发送清除循环次数 | HEX=A5 55 55 A5 45 53 0A 00 00", serialLog.Text);
                            Assert.Contains("循环次数清除成功", d.Log);
                            Assert.Contains("电池编号烧写成功", d.Log);
                            string serialUnit = File.ReadAllText(Path.Combine(dir, "unit_standin.log"));
                            Assert.Contains("时钟 20", serialUnit);
                            Assert.Contains("循环次数 0", serialUnit);
                            Assert.Contains("编号 1节 SER-1;CELLS001", FormDriver.UnitLog());

                            d.Click("buttonSerialPort");
                            Assert.Contains("[串口] 已关闭", serialLog.Text);
                            // A second click on the same button closes the port and returns
                            // SerialPortSet to 0.
                            Assert.Equal(0, (int)d.Get("SerialPortSet"));
                        }
                    });
                }
            }
            finally
            {
                // Runs even when an assert fails, so socat does not outlive the test.
                socat.Kill();
            }
        }
    }
}
