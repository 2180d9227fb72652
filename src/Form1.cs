/*
 * Runs a production and calibration tool that talks to a power-bank device over a serial port or a
 * USB host, using fixed frames whose last byte is the XOR of all earlier bytes. Bytes from both
 * links become hex text in one shared, locked buffer, and fgPrint flags new text. The check
 * methods take that text and match it against the frame sent last, held in ispdata/isplen or
 * usbCmdTxData/usbCmdTxLen. timer1 polls the serial port and steps the ISP flow while fgisp is
 * non-zero, and timer2 steps the USB command state machine in usbCmdMode until fgUSBCmd returns to
 * 0. Each USB command first re-sends the ISP-mode frame, then sends its own frame and waits a
 * counted number of ticks for the echo or reply. Voltage calibration collects CAL samples and
 * writes their median; on failure it retries up to three rounds when started automatically, and
 * otherwise asks the user.
 */
using System;
using System.IO.Ports;
using System.Management;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace dornevel
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        private unsafe void Form1_Load(object sender, EventArgs e)
        {
            // Registers UsbReadCallBack, so device bytes reach RxAppend from here on. USBPortSet
            // records whether Open succeeded, and the send methods test it to choose USB when the
            // serial port is not open.
            if (_usbHost.Open(UsbReadCallBack))
            {
                USBPortSet = 1;
                richTextBox9.AppendText("移动电源USB已连接\r\n");
            }
            else
            {
                USBPortSet = 0;
                richTextBox9.AppendText("移动电源USB未连接\r\n");
            }
            comboBoxSerialPort.Items.AddRange(SerialPort.GetPortNames());
            checkBoxEnableMES.Checked = MesConfig.Load().MesEnabled;
            // The timer starts only after the link flags and port list are set, because its tick
            // reads SerialPortSet and fgisp.
            timer1.Enabled = true;
        }

        // 烧写流程节拍；串口收到的数据在这里并入聚合缓冲（Mono 的 SerialPort 不触发 DataReceived）
        private void timer1_Tick(object sender, EventArgs e)
        {
            // Reading only when BytesToRead is above zero keeps each tick from waiting on the
            // port. RxAppend converts only the count that Read actually returned, which can be
            // smaller than the array.
            if (SerialPortSet == 1 && SerialPort.IsOpen && SerialPort.BytesToRead > 0)
            {
                byte[] data = new byte[SerialPort.BytesToRead];
                RxAppend(data, SerialPort.Read(data, 0, data.Length));
            }
            // While fgisp is set, autoupdatamode advances one step per tick; buttonRTC_Click is
            // one place that sets it.
            if (fgisp != 0) autoupdatamode();
        }

        // USB命令节拍
        private void timer2_Tick(object sender, EventArgs e)
        {
            // Once usbCmdMode has brought fgUSBCmd back to 0 through success, failure or giving
            // up, the next tick turns this timer off. StartUsbCmd and the calibration starters
            // turn it back on.
            if (fgUSBCmd != 0) usbCmdMode();
            else timer2.Enabled = false;
        }

        // USB读回调：设备发来的字节转成HEX文本放进聚合缓冲
        private unsafe void UsbReadCallBack(byte cmd, byte* buf, uint len)
        {
            byte[] data = new byte[len];
            // len is a uint pointer length; each byte is copied into a managed array so RxAppend
            // can take the same array-plus-count form as the serial path.
            for (int i = 0; i < len; i++) data[i] = buf[i];
            RxAppend(data, (int)len);
        }

        private void RxAppend(byte[] data, int len)
        {
            // Each byte becomes two characters, high nibble first, looked up in _hexTable; for
            // example 0x5A uses table entries 5 and 10. Only the first len bytes of data are used.
            char[] chars = new char[len * 2];
            for (int i = 0; i < len; i++)
            {
                chars[i * 2] = _hexTable[data[i] >> 4];
                chars[i * 2 + 1] = _hexTable[data[i] & 0xF];
            }
            // Appending under _rxAccumLock keeps this write from interleaving with RxTake or
            // RxClear.
            lock (_rxAccumLock)
            {
                _rxAccum.Append(chars);
            }
            // fgPrint marks new text for whichever check method runs next; those methods clear it
            // before taking the buffer.
            fgPrint = 1;
        }

        private void buttonSerialPort_Click(object sender, EventArgs e)
        {
            try
            {
                // Toggles on SerialPort.IsOpen; SerialPortSet mirrors the open state and is the
                // flag the send methods test before writing to the port.
                if (SerialPort.IsOpen)
                {
                    SerialPort.Close();
                    SerialPortSet = 0;
                    buttonSerialPort.Text = "打开串口";
                    richTextBox2.AppendText("[串口] 已关闭 " + SerialPort.PortName + "\r\n");
                }
                else
                {
                    // The name comes from the combo text, so a typed name is used as well as a
                    // listed one.
                    SerialPort.PortName = comboBoxSerialPort.Text.Trim();
                    SerialPort.Open();
                    // SerialPortSet and the button text change only after Open returns; if Open
                    // throws, the catch shows the message and both keep their old values.
                    SerialPortSet = 1;
                    buttonSerialPort.Text = "关闭串口";
                    richTextBox2.AppendText("[串口] 已打开 " + SerialPort.PortName + "\r\n");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开串口失败：" + ex.Message, "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        // 只同步时钟：autoupdatamode 在 fgRTC = 1 时跳过型号和编号检查
        private void buttonRTC_Click(object sender, EventArgs e)
        {
            fgRTC = 1;
            // With fgisp set, the next timer1 tick enters autoupdatamode.
            fgisp = 1;
        }

        private void buttonForm2_Click(object sender, EventArgs e)
        {
            // Each click opens another modeless Form2 instance.
            new Form2().Show();
        }

        private void sentusbRTC()
        {
            DateTime now = DateTime.Now;
            string info = now.Year + "年" + now.Month + "月" + now.Day + "日   ";
            info += now.Hour + ":" + now.Minute + ":" + now.Second;

            // 构建RTC命令帧: A5A55A5A + "ES" + 帧长度1字节 + BCD时间6字节 + 校验1字节
            byte[] data = new byte[14];
            data[0] = 0xA5;
            data[1] = 0xA5;
            data[2] = 0x5A;
            data[3] = 0x5A;
            data[4] = (byte)'E'; // 0x45
            data[5] = (byte)'S'; // 0x53
            data[6] = 14; // 帧长度
            
            // RTC数据: BCD编码日期时间
            data[7] = ByteToBCD((byte)(now.Year - 2000));
            data[8] = ByteToBCD((byte)now.Month);
            data[9] = ByteToBCD((byte)now.Day);
            data[10] = ByteToBCD((byte)now.Hour);
            data[11] = ByteToBCD((byte)now.Minute);
            data[12] = ByteToBCD((byte)now.Second);
            
            // 校验和计算
            byte checksum = 0;
            // Bytes 0–12 are XORed into byte 13, the same checksum rule that every frame in this
            // class uses for its last byte.
            for (int i = 0; i < 13; i++)
            {
                checksum ^= data[i];
            }
            data[13] = checksum;

            // The frame is also copied into ispdata/isplen so checkIspResp can match its echo and
            // ResendIspFrame can send it again.
            isplen = 14;
            for (int i = 0; i < isplen; i++)
            {
                ispdata[i] = data[i];
            }

            // The serial port is used when open and USB only as the fallback; if neither is up
            // nothing is sent, but ispdata is still updated.
            if (SerialPortSet == 1 && SerialPort.IsOpen)
            {
                SerialPort.Write(data, 0, data.Length);
                richTextBox2.AppendText("[串口] 发送RTC同步 | HEX=" + BitConverter.ToString(data).Replace("-", " ") + "\r\n");
            }
            else if (USBPortSet == 1)
            {
                _usbHost.WriteDataToDevice(0, data, (uint)data.Length, 1000);
            }
        }

        // 进入ISP模式帧：与 usbCmdMode 状态1 相同的 "EESONISP" + 校验
        private void sentusbisp()
        {
            byte[] data = new byte[9];
            data[0] = 69; data[1] = 69; data[2] = 83; data[3] = 79; data[4] = 78;
            data[5] = 73; data[6] = 83; data[7] = 80; data[8] = 0;
            byte cs = 0;
            // The checksum covers bytes 0–7; the zero first written to byte 8 is only a
            // placeholder.
            for (int i = 0; i < 8; i++) cs ^= data[i];
            data[8] = cs;
            // Kept for echo matching and resending, as with the RTC frame.
            isplen = 9;
            for (int i = 0; i < isplen; i++) ispdata[i] = data[i];
            if (SerialPortSet == 1 && SerialPort.IsOpen)
            {
                SerialPort.Write(data, 0, data.Length);
                richTextBox2.AppendText("[串口] 发送ISPMODE | HEX=" + BitConverter.ToString(data).Replace("-", " ") + "\r\n");
            }
            else if (USBPortSet == 1)
            { _usbHost.WriteDataToDevice(0, data, (uint)data.Length, 1000); }
        }

        private static byte ByteToBCD(byte b)
        {
            // Tens go in the high nibble and units in the low one, for example 59 gives 0x59; 0–99
            // give valid BCD.
            return (byte)(((b / 10) << 4) | (b % 10));
        }

        private void sentusbcycleclear()
        {
            // Header A5 55 55 A5, 'E','S', length 0x0A and a zero 16-bit value in bytes 7–8 is the
            // same layout usbCmdMode sends for type 4 (set cycle count), here with a count of 0.
            byte[] data = new byte[10];
            data[0] = 0xA5;
            data[1] = 0x55;
            data[2] = 0x55;
            data[3] = 0xA5;
            data[4] = (byte)'E';
            data[5] = (byte)'S';
            data[6] = 0x0A;
            data[7] = 0;
            data[8] = 0;
            data[9] = 0;
            byte cs = 0;
            for (int i = 0; i < 9; i++) cs ^= data[i];
            data[9] = cs;
            isplen = 10;
            for (int i = 0; i < isplen; i++) ispdata[i] = data[i];
            if (SerialPortSet == 1 && SerialPort.IsOpen)
            {
                SerialPort.Write(data, 0, data.Length);
                richTextBox2.AppendText("[串口] 发送清除循环次数 | HEX=" + BitConverter.ToString(data).Replace("-", " ") + "\r\n");
            }
            else if (USBPortSet == 1)
            { _usbHost.WriteDataToDevice(0, data, (uint)data.Length, 1000); }
        }

        /// <summary>重发ISP帧（串口/USB）。</summary>
        private void ResendIspFrame()
        {
            // Returns without sending when isplen is zero or negative.
            if (isplen <= 0) return;
            // A new array of exactly isplen bytes is sent, since ispdata can be longer than the
            // stored frame.
            byte[] d = new byte[isplen];
            for (int i = 0; i < isplen; i++) d[i] = ispdata[i];
            if (SerialPortSet == 1 && SerialPort.IsOpen)
            {
                SerialPort.Write(d, 0, isplen);
                richTextBox2.AppendText("[串口] 重发ISP帧 | HEX=" + BitConverter.ToString(d).Replace("-", " ") + "\r\n");
            }
            else if (USBPortSet == 1)
                _usbHost.WriteDataToDevice(0, d, (uint)isplen, 1000);
            // fgbj is cleared so a match from an earlier send is not taken as this frame's echo;
            // checkIspResp sets it again on a match.
            fgbj = 0;
        }
        private void sentusbcoding()
        {
            // Writes the battery model and cell serials, or with checkBoxTelleRaSN the unit SN
            // plus a merged string, and keeps a copy in ispdata for echo checking. Bytes 6–7 hold
            // the frame length little-endian, byte 8 is a count field, and data[len-1] gets the
            // XOR of all earlier bytes.
            byte[] modelBytes = Encoding.UTF8.GetBytes(BatModel);
            byte modelLen = (byte)modelBytes.Length;
            byte[] data;
            int len;

            if (checkBoxTelleRaSN.Checked)
            {
                // 帧: Header(9) + SNLen(1) + SNData(N) + MergedLen(1) + MergedData(M) + CheckSum(1)

                // SN长度和数据
                byte[] sn = Encoding.UTF8.GetBytes(richTextBox11.Text);
                byte snLen = (byte)sn.Length;

                // 合并SN和电池编号
                System.Text.StringBuilder merged = new System.Text.StringBuilder(BatModel);
                // The merged text is BatModel followed by the first batnumber cell boxes, each
                // after a ';'. With batnumber 2 it is model;cell1;cell2.
                if (batnumber >= 1) merged.Append(";").Append(richTextBox3.Text);
                if (batnumber >= 2) merged.Append(";").Append(richTextBox5.Text);
                if (batnumber >= 3) merged.Append(";").Append(richTextBox6.Text);
                if (batnumber >= 4) merged.Append(";").Append(richTextBox7.Text);
                string mergedBat = merged.ToString();
                byte[] mergedBytes = Encoding.UTF8.GetBytes(mergedBat);
                byte mergedLen = (byte)mergedBytes.Length;

                // 12 counts 9 header bytes, the SN length byte, the merged length byte and the
                // checksum; an 8-byte SN and a 20-byte merged string give 40.
                len = 12 + snLen + mergedLen;

                // Build merged frame
                data = new byte[len];
                data[0] = 0x5a; data[1] = 0x5a; data[2] = 0x5a; data[3] = 0xa5;
                data[4] = (byte)'E'; data[5] = (byte)'S';

                // The payload is written first, from offset 9, and bytes 6–8 afterwards because
                // they depend on len.
                int pos = 9;
                data[pos++] = snLen;
                for (int i = 0; i < snLen; i++) data[pos + i] = sn[i];

                pos += snLen;
                data[pos++] = mergedLen;
                for (int i = 0; i < mergedLen; i++) data[pos + i] = mergedBytes[i];

                data[6] = (byte)(len & 0xff);
                data[7] = (byte)((len >> 8) & 0xff);
                // Byte 8 is fixed at 1 in this layout, while the per-cell layout puts batnumber
                // there.
                data[8] = 1;

                richTextBox9.AppendText("[产测SN] 发送整机SN: " + richTextBox11.Text + "\r\n");
                richTextBox9.AppendText("[产测SN] 发送合并编号: " + mergedBat + "\r\n");
            }
            else
            {
                // 帧: Header(9) + 型号长度(1) + 型号 + 每节电池: 编号长度(1) + 编号 + CheckSum(1)
                byte[] cell1 = Encoding.UTF8.GetBytes(richTextBox3.Text);
                byte[] cell2 = Encoding.UTF8.GetBytes(richTextBox5.Text);
                byte[] cell3 = Encoding.UTF8.GetBytes(richTextBox6.Text);
                byte[] cell4 = Encoding.UTF8.GetBytes(richTextBox7.Text);
                byte cell1Len = (byte)cell1.Length;
                byte cell2Len = (byte)cell2.Length;
                byte cell3Len = (byte)cell3.Length;
                byte cell4Len = (byte)cell4.Length;

                // The array has room for all four cells plus spare bytes, so it can be longer than
                // len; only the first len bytes are checksummed and sent.
                data = new byte[20 + modelLen + cell1Len + cell2Len + cell3Len + cell4Len]; // define byte[] Data
                data[0] = 0x5a; data[1] = 0x5a; data[2] = 0x5a; data[3] = 0xa5;
                data[4] = (byte)'E'; data[5] = (byte)'S';
                // The starting length is the header, model length byte, model, cell 1 length byte,
                // cell 1 and checksum. A 4-byte model and a 6-byte cell 1 give 9+4+1+6+1+1 = 22.
                len = 9 + modelLen + 1 + cell1Len + 1 + 1;

                int pos = 9;
                data[pos++] = modelLen;
                for (int i = 0; i < modelLen; i++) data[pos + i] = modelBytes[i];
                pos += modelLen;
                data[pos++] = cell1Len;
                for (int i = 0; i < cell1Len; i++) data[pos + i] = cell1[i];
                // Each further cell is added only when batnumber is above its index. pos first
                // skips the previous cell's bytes, and each added cell grows len by its length
                // plus one.
                if (batnumber > 1)
                {
                    pos += cell1Len; data[pos++] = cell2Len;
                    for (int i = 0; i < cell2Len; i++) data[pos + i] = cell2[i];
                    len = len + cell2Len + 1;
                }
                if (batnumber > 2)
                {
                    pos += cell2Len; data[pos++] = cell3Len;
                    for (int i = 0; i < cell3Len; i++) data[pos + i] = cell3[i];
                    len = len + cell3Len + 1;
                }
                if (batnumber > 3)
                {
                    pos += cell3Len; data[pos++] = cell4Len;
                    for (int i = 0; i < cell4Len; i++) data[pos + i] = cell4[i];
                    len = len + cell4Len + 1;
                }
                data[6] = (byte)(len & 0xff);
                data[7] = (byte)((len >> 8) & 0xff);
                data[8] = (byte)batnumber;
            }

            // 校验和计算
            byte checksum = 0;
            // The XOR of bytes 0 to len-2 goes into len-1, the last of the len bytes written to
            // the device.
            for (int i = 0; i < (len - 1); i++)
            {
                checksum ^= data[i];
            }
            data[len - 1] = checksum;

            // isplen is capped at ispdata's size so the copy stays inside that array.
            isplen = Math.Min(len, ispdata.Length);
            for (int i = 0; i < isplen; i++)
            {
                ispdata[i] = data[i];
            }

            // Unlike the RTC and ISP frames, this one goes only to USB, whether or not the serial
            // port is open.
            _usbHost.WriteDataToDevice(0, data, (uint)len, 1000);
        }

        private void checkIspResp()
        {
            // This runs only when RxAppend has flagged new text. rxHexText keeps what it held
            // between calls, so an echo that arrives in several reads can still be matched.
            if (fgPrint == 1)
            {
                fgPrint = 0;
                rxHexText += RxTake();
                // The accumulated hex text is matched against the last sent frame, and rxHexText is
                // passed by ref so the matcher can trim it.
                fgbj = EchoFrameMatcher.Match(ref rxHexText, ispdata, isplen) ? 1 : 0;
            }
        }

        // 取走并清空聚合缓冲里的HEX文本
        private static string RxTake()
        {
            // Reading and clearing under one lock means no text appended between the two steps is
            // lost.
            lock (_rxAccumLock)
            {
                string s = _rxAccum.ToString();
                _rxAccum.Clear();
                return s;
            }
        }

        /// <summary>
        /// The USB states call this before each send so bytes from earlier frames cannot match the
        /// new one.
        /// </summary>
        private static void RxClear()
        {
            lock (_rxAccumLock)
            {
                _rxAccum.Clear();
            }
        }

        private void OnGateErrorLogFrame(bool hasException, string detail)
        {
            // All three gate handlers work the same way. They do nothing unless calOnConnectArmed
            // is set. A frame with exception details aborts the gate; otherwise the handler's own
            // counter grows and CalGateTryTrigger re-checks the thresholds.
            if (!calOnConnectArmed) return;
            if (hasException) { CalGateAbort(detail); return; }
            calGateErrorLogCount++;
            CalGateTryTrigger();
        }

        private void OnGateOldErrorLogFrame(bool hasException, string detail)
        {
            if (!calOnConnectArmed) return;
            if (hasException) { CalGateAbort(detail); return; }
            calGateOldErrorCount++;
            CalGateTryTrigger();
        }

        private void OnGateCleanFrame(bool hasException, string detail)
        {
            if (!calOnConnectArmed) return;
            if (hasException) { CalGateAbort(detail); return; }
            calGateCleanCount++;
            CalGateTryTrigger();
        }

        private void CalGateTryTrigger()
        {
            // 兆易创新8串口650控制器的电池异常帧不能当成体检通过依据：
            // 供电/非供电状态都会出现不同的电池异常明细，只有无异常干净帧才继续校准。
            if (calGateCleanCount > 0 || isTelleRaDevice || isCalroRelDevice)
            {
                // Three clean frames are needed once any clean frame has been seen or the device
                // is a TelleRa/CalroRel one. Otherwise at least two of each error-log frame kind
                // are needed: counts of clean 0, error 2, old 1 still wait.
                if (calGateCleanCount < 3) return;
            }
            else if (calGateErrorLogCount < 2 || calGateOldErrorCount < 2)
            {
                return;
            }

            // Disarming before the checkbox test makes the gate trigger at most once per arming,
            // even when auto calibration is off.
            calOnConnectArmed = false;
            if (!chkAutoCalOnConnect.Checked) return;

            // 产测与异常检查命令复用同一条USB/串口协议，不能并发执行。
            // 产测未结束时先挂起校准，等产测结束（按 Ctrl+H 或测试真正完成）后再执行。
            if (IsTestPassInProgress())
            {
                // TryFirePendingCalGate runs this pending request when the test ends;
                // CalGateClearPending drops it on a forced stop.
                calGatePending = true;
                richTextBox9.AppendText("[自动校准] 异常检查已通过，但产测进行中，等产测结束后再校准\r\n");
                return;
            }

            FireCalGate();
        }

        // 产测进行中定义：产测模式已勾选、流程未被强行中止、并且没有正常结束（没弹 WAIT FOR UNPLUG / PASS）
        private bool IsTestPassInProgress()
        {
            // All three conditions must hold: with no _testPassConfig, or with _testPassSettled
            // true, no test counts as running.
            return checkBoxProdMode.Checked && _testPassConfig != null && !_testPassSettled;
        }

        private void FireCalGate()
        {
            // Checked again here because TryFirePendingCalGate can call this later, after the
            // checkbox may have changed.
            if (!chkAutoCalOnConnect.Checked) return;
            if (USBPortSet != 1)
            {
                richTextBox9.AppendText("[自动校准] USB未连接，已跳过连接后自动校准\r\n");
                return;
            }
            StartAutoVoltageCalibration("连接后异常检查通过");
        }

        // 产测结束后调用：如果有挂起的连接校准请求就执行
        private void TryFirePendingCalGate()
        {
            if (!calGatePending) return;
            // The flag is cleared before firing, so a second call does nothing.
            calGatePending = false;
            richTextBox9.AppendText("[自动校准] 产测已结束，现在执行连接后自动校准\r\n");
            FireCalGate();
        }

        // Ctrl+H 强行中止产测时，产测早就跳过"结束"逻辑，挂起标志必须一起清掉，免得下次连接充电宝时意外触发
        private void CalGateClearPending()
        {
            calGatePending = false;
        }

        private void CalGateAbort(string detail)
        {
            // Disarming first makes later frames from this connection ignored; the modal box then
            // blocks until the user confirms.
            calOnConnectArmed = false;
            detail = TruncateDetail(detail, 300);
            string msg = "[自动校准] 检测到电池异常信息：" + detail + "，不进入连接后自动电压校准\r\n";
            richTextBox9.AppendText(msg);
            richTextBox10.AppendText(msg);
            MessageBox.Show(this, "检测到电池异常信息：\r\n" + detail + "\r\n\r\n" + "不进入连接后自动电压校准。", "连接后自动校准已跳过", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static string TruncateDetail(string detail, int maxLen)
        {
            if (string.IsNullOrEmpty(detail)) return detail;
            // Null or empty text is returned unchanged; longer text keeps its first 300 characters
            // plus a truncation line.
            return detail.Length <= maxLen ? detail : detail.Substring(0, maxLen) + "\r\n...(截断)";
        }

        private void StartAutoVoltageCalibration(string tag)
        {
            // 采样次数 = 用户在循环次数文本框填的值（无效或超出1~300时用10）
            int n;
            // Any non-number or value outside 1–300 becomes 10, so "0" or "abc" gives 10 and "5"
            // gives 5.
            if (!int.TryParse(txtCalSampleCount.Text, out n) || n < 1 || n > 300) n = 10;
            EnsureUsbPanelVisible();
            usbCmdType = 5; // 采样命令
            usbCmdCnt = 0;
            usbCalAttempt = 0;
            usbCalCount = 0;
            usbCalSampleCount = n;
            usbCalFinal = 0;
            usbCalNoRespCount = 0;
            usbCalResendPending = false;
            usbCalWriteNoRespCount = 0;
            // All sampling counters are reset so a run never reuses old samples. fgUSBCmd = 1 with
            // usbCmdCnt = 0 makes the next timer2 tick send the ISP-mode frame with a fresh set of
            // tries.
            fgUSBCmd = 1;
            timer2.Enabled = true;
            // Marks the run as automatic; btnCalibrateVoltage_Click clears this right after the
            // call.
            autoCalAutoStarted = true;
            autoCalRunCount = 0; // 新一轮自动校准开始，重置"已执行几轮"的计数
            richTextBox9.AppendText("[自动校准] (" + tag + ") 开始电池电压采样校准（" + usbCalSampleCount + "次采样+写入CAL）...\r\n");
            richTextBox10.Text = "开始电池电压采样校准（" + usbCalSampleCount + "次采样+写入CAL）...\r\n";
        }

        // 自动校准日志（只记产测SN框，不显示在电压校准框，不影响用户手动校准时的日志习惯）
        private void AutoCalLog(string msg)
        {
            if (autoCalAutoStarted) richTextBox9.AppendText("[自动校准] " + msg + "\r\n");
        }

        // 自动校准失败处理：先自动重试，第3次失败才提示用户手动重试
        private void AutoCalRetryOrFail(string reason)
        {
            // Rounds 1 and 2 restart sampling at once with the same sample count. The third
            // failure resets the round count, clears the automatic flag and falls through to
            // PromptRetryCalibration.
            autoCalRunCount++;
            if (autoCalRunCount < 3)
            {
                AutoCalLog("第" + autoCalRunCount + "/" + 3 + "次校准失败（" + reason + "），自动重试...");
                richTextBox10.AppendText("第" + autoCalRunCount + "/" + 3 + "次校准失败（" + reason + "），自动重试...\r\n");
                // 复位状态机，直接重启采样流程
                usbCmdType = 5; usbCmdCnt = 0;
                usbCalAttempt = 0; usbCalCount = 0; usbCalFinal = 0;
                usbCalNoRespCount = 0; usbCalResendPending = false; usbCalWriteNoRespCount = 0;
                usbCmdTimeout = 0;
                fgUSBCmdResp = 0;
                fgUSBCmd = 1;
                timer2.Enabled = true;
                return;
            }
            // 连续3次校准都失败：停止自动重试，才走手动重试流程
            AutoCalLog("连续" + 3 + "次校准失败（" + reason + "），判定校准失败");
            autoCalAutoStarted = false;
            autoCalRunCount = 0;
            PromptRetryCalibration();
        }

        private void EnsureUsbPanelVisible()
        {
            tabControl1.SelectedTab = tabPageUsb;
        }

        // USB未连接时提示并返回 false
        private bool UsbConnectedOrWarn()
        {
            if (USBPortSet == 1) return true;
            MessageBox.Show("没有连接移动电源USB模式", "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return false;
        }

        // 手动电压校准：与自动校准同样的采样流程，失败时直接提示重试
        private void btnCalibrateVoltage_Click(object sender, EventArgs e)
        {
            if (!UsbConnectedOrWarn()) return;
            StartAutoVoltageCalibration("手动");
            // Clearing the flag set by StartAutoVoltageCalibration sends a manual run's failures
            // straight to PromptRetryCalibration and keeps its later AutoCalLog lines out of
            // richTextBox9.
            autoCalAutoStarted = false;
        }

        // 校准失败：询问是否擦除异常记录后重新校准（擦除成功后 usbCmdMode 再询问校准）
        private void PromptRetryCalibration()
        {
            DialogResult r = MessageBox.Show(this, "电池电压校准失败，是否擦除所有异常记录后重新校准？", "电压校准", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            // The flag is set only if the erase command started. State 33 reads it when the erase
            // succeeds and clears it when the erase gets no echo.
            if (StartUsbCmd(1)) autoCalibrateAfterErase = true;
        }

        // USB命令按钮：Tag 是 usbCmdMode 的命令类型
        private void buttonUsbCmd_Click(object sender, EventArgs e)
        {
            // Each command button's Tag must hold its usbCmdMode type number as text.
            int type = int.Parse((string)((Button)sender).Tag);
            // The count is parsed straight into usbCmdCycleCount, which state 2 sends as two
            // little-endian bytes; 300 becomes 2C 01.
            if (type == 4 && (!int.TryParse(txtCycleCount.Text.Trim(), out usbCmdCycleCount) || usbCmdCycleCount < 0 || usbCmdCycleCount > 65535))
            {
                MessageBox.Show("循环次数请填写0~65535的数字", "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // One hex byte such as A5 or a5 is accepted; values above FF fail TryParse and show
            // the message.
            if (type == 8 && !byte.TryParse(txtSpecialValue.Text.Trim(), System.Globalization.NumberStyles.HexNumber, null, out usbSpecialProtocolValue))
            {
                MessageBox.Show("特殊协议值请填写一个字节的十六进制数", "错误提醒", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            StartUsbCmd(type);
        }

        private bool StartUsbCmd(int type)
        {
            // Returns false without changing any state when USB is down. Otherwise the command
            // starts from state 1, so the ISP-mode frame goes before every command.
            if (!UsbConnectedOrWarn()) return false;
            EnsureUsbPanelVisible();
            usbCmdType = type;
            usbCmdCnt = 0;
            fgUSBCmd = 1;
            timer2.Enabled = true;
            return true;
        }

        // ── ISP回显检测 ──
        private void checkUSBCmdResp()
        {
            // The expected echo is whatever frame was last copied into usbCmdTxData, so a response
            // is only matched against the command just sent.
            if (fgPrint == 1) { fgPrint = 0; rxHexText += RxTake(); fgUSBCmdResp = EchoFrameMatcher.Match(ref rxHexText, usbCmdTxData, usbCmdTxLen) ? 1 : 0; }
        }
        /// <summary>
        /// Parses the first 18 received bytes for the ASCII tags "ADC=", "IIC=" and "CAL=" starting
        /// anywhere from 0 to 12. Each value is the 16-bit big-endian pair at tag+4 (high byte) and
        /// tag+5 (low byte).
        /// </summary>
        private void checkUSBCalResp()
        {
            if (fgPrint == 1) { fgPrint = 0; rxHexText += RxTake();
                // 36 hex characters are exactly the 18 bytes parsed below; shorter text stays in
                // rxHexText for the next call.
                if (rxHexText != null && rxHexText.Length >= 3 * 12) {
                    byte[] rx = new byte[18]; for (int ci = 0; ci < 18; ci++) rx[ci] = (byte)Convert.ToInt32(rxHexText.Substring(ci * 2, 2), 16);
                    int oADC = -1, oIIC = -1, oCAL = -1;
                    // Only the first place each tag appears is used, and no sample is taken unless
                    // all three are found.
                    for (int si = 0; si <= 12; si++) { if (oADC == -1 && rx[si] == 65 && rx[si+1] == 68 && rx[si+2] == 67 && rx[si+3] == 61) oADC = si; if (oIIC == -1 && rx[si] == 73 && rx[si+1] == 73 && rx[si+2] == 67 && rx[si+3] == 61) oIIC = si; if (oCAL == -1 && rx[si] == 67 && rx[si+1] == 65 && rx[si+2] == 76 && rx[si+3] == 61) oCAL = si; }
                    if (oADC >= 0 && oIIC >= 0 && oCAL >= 0) {
                        ushort ADC = (ushort)(rx[oADC+5] | (rx[oADC+4] << 8));
                        ushort IIC = (ushort)(rx[oIIC+5] | (rx[oIIC+4] << 8));
                        ushort curCAL = (ushort)(rx[oCAL+5] | (rx[oCAL+4] << 8));
                        // IIC=0 gives no CAL: the report is not a valid value, and the wait for a
                        // sample runs out as a timeout.
                        if (IIC == 0) return;
                        // The new CAL is ADC × current CAL / IIC in 32-bit unsigned math, capped
                        // at 65535. ADC 1000, CAL 4096 and IIC 2000 give 2048, and two 16-bit
                        // values cannot overflow the product.
                        uint na = (uint)ADC * curCAL;
                        uint chK = na / IIC;
                        if (chK > 65535) chK = 65535;
                        // Each valid sample fills the next usbCalResults slot, and fgUSBCmdResp
                        // tells state 49 a sample arrived.
                        usbCalResults[usbCalCount] = (ushort)chK; usbCalCount++;
                        fgUSBCmdResp = 1;
                        richTextBox10.AppendText("  ADC=" + ADC + " IIC=" + IIC + " CAL=" + curCAL + " → 新CAL=" + chK + "\r\n");
                    }
                }
            }
        }
        private void checkUSBCheckSumResp()
        {
            // Looks for the marker 43533D at an even hex offset and takes the following 4 bytes (8
            // hex characters) as the value. 14 characters cover marker plus value, and a value
            // that has only partly arrived waits for more text.
            if (fgPrint == 1) { fgPrint = 0; rxHexText += RxTake();
                if (rxHexText != null && rxHexText.Length >= 14) {
                    int idx = EchoFrameMatcher.ByteAlignedIndexOf(rxHexText, "43533D");
                    if (idx >= 0 && rxHexText.Length >= idx + 6 + 8) {
                        int hexStart = idx + 6;
                        string valStr = rxHexText.Substring(hexStart, 8);
                        byte[] vb = new byte[4]; for (int vi = 0; vi < 4; vi++) vb[vi] = (byte)Convert.ToInt32(valStr.Substring(vi * 2, 2), 16);
                        // Rebuilding the value through bytes gives uppercase, two-digit hex
                        // whatever case the received text used.
                        usbCheckSumResult = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", vb[0], vb[1], vb[2], vb[3]);
                        fgUSBCmdResp = 1;
                    }
                }
            }
        }
        // ── ISP状态机 ──
        private void usbCmdMode()
        {
            if (fgUSBCmd == 1)
            {
                progressBar2.Value = 25;
                // usbCmdCnt is 0 only on a command's first pass through state 1, where it becomes
                // 5. Retries coming back from state 17 keep their lower count.
                if (usbCmdCnt == 0)
                {
                    usbCmdCnt = 5;
                    // Sampling and CAL-write passes keep the log box, so one calibration run's
                    // lines accumulate.
                    if (usbCmdType != 5 && usbCmdType != 6) richTextBox10.Text = "";
                }
                byte[] data = new byte[9];
                data[0] = 69; data[1] = 69; data[2] = 83; data[3] = 79; data[4] = 78; // "ZALRITIX"
                data[5] = 73; data[6] = 83; data[7] = 80; data[8] = 0;                  // "ISP" + checksum placeholder
                uint len = (uint)data.Length;
                byte cs = 0;
                for (int i = 0; i < len - 1; i++) cs ^= data[i];
                data[len - 1] = cs;
                for (int i = 0; i < (int)len; i++) usbCmdTxData[i] = data[i];
                usbCmdTxLen = (int)len;
                // Pending text is dropped before sending, so only bytes received after this send
                // can match the stored echo.
                RxClear();
                rxHexText = null;
                fgUSBCmdResp = 0;
                usbCmdTimeout = 0;
                _usbHost.WriteDataToDevice(0, data, len, 1000);
                fgUSBCmd = 17;
            }
            if (fgUSBCmd == 17)
            {
                usbCmdTimeout++;
                // The echo is awaited for up to 25 ticks; how long that is depends on timer2's
                // interval.
                if (usbCmdTimeout <= 25)
                {
                    checkUSBCmdResp();
                    if (fgUSBCmdResp == 1)
                    {
                        usbCmdCnt = 0; fgUSBCmd = 2; progressBar2.Value = 50;
                        richTextBox10.AppendText("ISPMODE成功！\r\n"); Thread.Sleep(50);
                    }
                }
                else
                {
                    // Each timeout lowers the count and goes back to state 1 to resend; when the
                    // count reaches 0 the command fails. Starting from 5, the ISP-mode frame is
                    // sent 5 times in total.
                    if (usbCmdCnt > 0) { usbCmdCnt--; fgUSBCmd = 1; richTextBox10.AppendText("ISPMODE ispcnt" + usbCmdCnt + "\r\n"); }
                    if (usbCmdCnt == 0)
                    {
                        fgUSBCmd = 0; progressBar2.Value = 0;
                        if (usbCmdType == 0) richTextBox10.AppendText("关闭移动电源USB 失败\r\n");
                        else if (usbCmdType == 1) richTextBox10.AppendText("擦除所有异常记录 失败\r\n");
                        else if (usbCmdType == 2) richTextBox10.AppendText("擦除重置所有通用数据 失败\r\n");
                        else if (usbCmdType == 3) richTextBox10.AppendText("擦除写入的电池信息 失败\r\n");
                        else if (usbCmdType == 4) richTextBox10.AppendText("设置循环次数 失败\r\n");
                        else if (usbCmdType == 5) { richTextBox10.AppendText("电池电压采样校准 失败（ISPMODE无响应）\r\n"); AutoCalLog("采样失败：ISPMODE无响应"); if (autoCalAutoStarted) AutoCalRetryOrFail("ISPMODE无响应"); else PromptRetryCalibration(); }
                        else if (usbCmdType == 6) { richTextBox10.AppendText("CAL校准值写入失败（ISPMODE无响应）\r\n"); AutoCalLog("CAL校准值写入失败：ISPMODE无响应"); if (autoCalAutoStarted) AutoCalRetryOrFail("写入CAL失败：ISPMODE无响应"); }
                        else if (usbCmdType == 7) richTextBox10.AppendText("读取CheckSum 失败（ISPMODE无响应）\r\n");
                        else if (usbCmdType == 8) richTextBox10.AppendText("设置特殊协议值 失败（ISPMODE无响应）\r\n");
                    }
                }
            }
            // Byte 6 of each command frame is its total length (9, 10 or 11), and the last byte is
            // filled with the XOR below. Types 1, 2 and 3 differ only in byte 7 (0, 1, 2);
            // sampling uses 4, CAL write 8, CheckSum 16 and the special value 32.
            if (fgUSBCmd == 2)
            {
                byte[] data = null;
                uint len2 = 0;
                if (usbCmdType == 0) data = new byte[]{69,69,83,79,78,79,70,70,0};
                else if (usbCmdType == 1) data = new byte[]{85,165,85,165,69,83,9,0,0};
                else if (usbCmdType == 2) data = new byte[]{85,165,85,165,69,83,9,1,0};
                else if (usbCmdType == 3) data = new byte[]{85,165,85,165,69,83,9,2,0};
                else if (usbCmdType == 4) { data = new byte[]{165,85,85,165,69,83,10,0,0,0}; data[7] = (byte)(usbCmdCycleCount & 0xff); data[8] = (byte)((usbCmdCycleCount >> 8) & 0xff); }
                else if (usbCmdType == 5) {
                    data = new byte[]{85,165,85,165,69,83,9,4,0};
                    // A resend after a missed echo does not count as a new attempt; otherwise
                    // usbCalAttempt grows by one for each sample command.
                    if (usbCalResendPending) { usbCalResendPending = false; richTextBox10.AppendText("重新发送采样命令... "); }
                    else { usbCalAttempt++; richTextBox10.AppendText("第" + usbCalAttempt + "/" + usbCalSampleCount + "次采样... "); }
                }
                else if (usbCmdType == 6) { data = new byte[]{85,165,85,165,69,83,11,8,0,0,0}; data[8] = (byte)(usbCalFinal & 0xff); data[9] = (byte)((usbCalFinal >> 8) & 0xff); richTextBox10.AppendText("写入CAL校准值 " + usbCalFinal + " ... "); }
                else if (usbCmdType == 7) { data = new byte[]{85,165,85,165,69,83,9,16,0}; richTextBox10.AppendText("读取CheckSum... "); }
                else if (usbCmdType == 8) { data = new byte[]{85,165,85,165,69,83,11,32,0,0,0}; data[8] = usbSpecialProtocolValue; richTextBox10.AppendText("设置特殊协议值 0x" + usbSpecialProtocolValue.ToString("X2") + " ... "); }
                len2 = (uint)data.Length;
                byte cs3 = 0; for (int i = 0; i < len2 - 1; i++) cs3 ^= data[i];
                data[len2 - 1] = cs3;
                // This frame becomes the expected echo for state 33.
                for (int i = 0; i < (int)len2; i++) usbCmdTxData[i] = data[i];
                usbCmdTxLen = (int)len2;
                RxClear(); rxHexText = null; fgUSBCmdResp = 0; usbCmdTimeout = 0;
                _usbHost.WriteDataToDevice(0, data, len2, 1000);
                fgUSBCmd = 33;
            }
            if (fgUSBCmd == 33)
            {
                usbCmdTimeout++;
                if (usbCmdTimeout <= 25)
                {
                    checkUSBCmdResp();
                    if (fgUSBCmdResp == 1)
                    {
                        // For sampling, the echo only confirms the command arrived. State 49 then
                        // waits for the data report, so the buffer is cleared again and the
                        // no-reply count is reset.
                        if (usbCmdType == 5) { fgUSBCmd = 49; progressBar2.Value = 75; RxClear(); rxHexText = null; fgUSBCmdResp = 0; usbCmdTimeout = 0; usbCalNoRespCount = 0; }
                        else if (usbCmdType == 7) { fgUSBCmd = 65; progressBar2.Value = 75; RxClear(); rxHexText = null; fgUSBCmdResp = 0; usbCmdTimeout = 0; }
                        else if (usbCmdType == 6)
                        {
                            fgUSBCmd = 0; progressBar2.Value = 100;
                            richTextBox10.AppendText("CAL校准值写入成功！！\r\n");
                            AutoCalLog("CAL校准值写入成功！！"); usbCalWriteNoRespCount = 0;
                            // A successful CAL write ends the automatic round, so the next round's
                            // retry count starts from zero.
                            autoCalAutoStarted = false; autoCalRunCount = 0; // 自动校准整轮成功完成
                        }
                        else
                        {
                            fgUSBCmd = 0; progressBar2.Value = 100;
                            if (usbCmdType == 0) richTextBox10.AppendText("关闭移动电源USB 成功！！\r\n");
                            else if (usbCmdType == 1)
                            {
                                richTextBox10.AppendText("擦除所有异常记录 成功！！\r\n");
                                if (autoCalibrateAfterErase)
                                {
                                    autoCalibrateAfterErase = false;
                                    DialogResult r = MessageBox.Show(this, "擦除完成，是否立即重新校准电压？", "电压校准", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                                    // The manual button handler is reused to restart sampling as a
                                    // manual run.
                                    if (r == DialogResult.Yes) btnCalibrateVoltage_Click(null, null);
                                }
                            }
                            else if (usbCmdType == 2) richTextBox10.AppendText("擦除重置所有通用数据 成功！！\r\n");
                            else if (usbCmdType == 3) richTextBox10.AppendText("擦除写入的电池信息 成功！！\r\n");
                            else if (usbCmdType == 4) richTextBox10.AppendText("设置循环次数 成功！！\r\n");
                            else if (usbCmdType == 8) richTextBox10.AppendText("设置特殊协议值 成功！！\r\n");
                            Thread.Sleep(50);
                        }
                    }
                }
                else
                {
                    // A missing echo ends the command, except for types 5 and 6, which get up to 3
                    // tries at this stage through state 81.
                    fgUSBCmd = 0; progressBar2.Value = 0;
                    if (usbCmdType == 0) richTextBox10.AppendText("关闭移动电源USB 失败\r\n");
                    else if (usbCmdType == 1) { richTextBox10.AppendText("擦除所有异常记录 失败\r\n"); autoCalibrateAfterErase = false; }
                    else if (usbCmdType == 2) richTextBox10.AppendText("擦除重置所有通用数据 失败\r\n");
                    else if (usbCmdType == 3) richTextBox10.AppendText("擦除写入的电池信息 失败\r\n");
                    else if (usbCmdType == 4) richTextBox10.AppendText("设置循环次数 失败\r\n");
                    else if (usbCmdType == 5)
                    {
                        // 采样命令无响应：重新发送采样命令（连续3次无响应判定失败）
                        usbCalNoRespCount++;
                        // Misses 1 and 2 resend through state 81; the third resets the count and
                        // fails the run. usbCalResendPending stops state 2 from counting the
                        // resend as a new sample attempt.
                        if (usbCalNoRespCount < 3)
                        {
                            string m = "采样命令无响应，重新采样（第" + usbCalNoRespCount + "/" + 3 + "次）...";
                            richTextBox10.AppendText(m + "\r\n"); AutoCalLog(m);
                            usbCalResendPending = true;
                            fgUSBCmd = 81; usbCmdTimeout = 0; progressBar2.Value = 60;
                        }
                        else
                        {
                            usbCalNoRespCount = 0; usbCalResendPending = false;
                            richTextBox10.AppendText("电池电压采样校准 失败（命令无响应）\r\n");
                            AutoCalLog("采样失败：连续" + 3 + "次采样无响应");
                            if (autoCalAutoStarted) AutoCalRetryOrFail("命令无响应");
                            else PromptRetryCalibration();
                        }
                    }
                    else if (usbCmdType == 6)
                    {
                        // CAL writes are retried the same way, but without the pending flag, since
                        // state 2 counts no attempts for type 6.
                        usbCalWriteNoRespCount++;
                        if (usbCalWriteNoRespCount < 3)
                        { string m = "写入CAL命令无响应，重新写入（第" + usbCalWriteNoRespCount + "/" + 3 + "次）..."; richTextBox10.AppendText(m + "\r\n"); AutoCalLog(m); fgUSBCmd = 81; usbCmdTimeout = 0; progressBar2.Value = 60; }
                        else
                        { usbCalWriteNoRespCount = 0; richTextBox10.AppendText("CAL校准值写入失败（命令无响应）\r\n"); AutoCalLog("CAL校准值写入失败：连续" + 3 + "次无响应"); if (autoCalAutoStarted) AutoCalRetryOrFail("写入CAL失败：命令无响应"); }
                    }
                    else if (usbCmdType == 7) richTextBox10.AppendText("读取CheckSum 失败（命令无响应）\r\n");
                    else if (usbCmdType == 8) richTextBox10.AppendText("设置特殊协议值 失败（命令无响应）\r\n");
                }
            }
            if (fgUSBCmd == 49)
            {
                usbCmdTimeout++;
                // Waits up to 150 ticks for checkUSBCalResp to parse a sample.
                if (usbCmdTimeout <= 150)
                {
                    checkUSBCalResp();
                    if (fgUSBCmdResp == 1)
                    {
                        fgUSBCmdResp = 0;
                        // With enough samples they are sorted, and the median becomes usbCalFinal.
                        // An odd count takes the middle value; an even count averages the two
                        // middle values with integer division, so 10 samples give (ss[4]+ss[5])/2.
                        if (usbCalCount >= usbCalSampleCount)
                        {
                            ushort[] ss = new ushort[usbCalSampleCount];
                            Array.Copy(usbCalResults, ss, usbCalSampleCount);
                            Array.Sort(ss);
                            if (usbCalSampleCount % 2 == 1) usbCalFinal = ss[usbCalSampleCount / 2];
                            else { int mid = usbCalSampleCount / 2; usbCalFinal = (ushort)((ss[mid - 1] + ss[mid]) / 2); }
                            richTextBox10.AppendText("" + usbCalSampleCount + "次采样完成，中位数CAL=" + usbCalFinal + "\r\n");
                            AutoCalLog("" + usbCalSampleCount + "次采样完成，中位数CAL=" + usbCalFinal);
                            // Switching to type 6 with usbCmdCnt 0 makes state 1 re-enter ISP mode
                            // with fresh tries before the median is written.
                            usbCmdType = 6; usbCmdCnt = 0;
                            fgUSBCmd = 1;
                            progressBar2.Value = 25;
                        }
                        else
                        {
                            // More samples are needed: pause in state 81, then repeat the ISP-mode
                            // and sample command pair.
                            fgUSBCmd = 81; usbCmdTimeout = 0;
                            progressBar2.Value = 60;
                        }
                    }
                }
                else
                {
                    richTextBox10.AppendText("  超时\r\n");
                    // A timed-out sample fails the run only once usbCalAttempt has reached the
                    // sample count; earlier timeouts go on to another attempt.
                    if (usbCalAttempt >= usbCalSampleCount)
                    {
                        fgUSBCmd = 0; progressBar2.Value = 0;
                        richTextBox10.AppendText("电池电压采样校准 失败（"+usbCalSampleCount+"次内未收集到"+usbCalSampleCount+"个有效值）\r\n");
                        AutoCalLog("采样失败："+usbCalSampleCount+"次内未收集到"+usbCalSampleCount+"个有效值");
                        if (autoCalAutoStarted) AutoCalRetryOrFail("采集到的有效值不足");
                        else PromptRetryCalibration();
                    }
                    else { fgUSBCmd = 81; usbCmdTimeout = 0; progressBar2.Value = 60; }
                }
            }
            if (fgUSBCmd == 65)
            {
                usbCmdTimeout++;
                // Waits up to 100 ticks for the checksum reply. Success shows it in txtCheckSum,
                // and a timeout clears that box.
                if (usbCmdTimeout <= 100)
                {
                    checkUSBCheckSumResp();
                    if (fgUSBCmdResp == 1) { fgUSBCmd = 0; progressBar2.Value = 100; txtCheckSum.Text = usbCheckSumResult; richTextBox10.AppendText("CheckSum=" + usbCheckSumResult + "\r\n"); }
                }
                else { fgUSBCmd = 0; progressBar2.Value = 0; txtCheckSum.Text = ""; richTextBox10.AppendText("读取CheckSum 失败（超时无响应）\r\n"); }
            }
            // State 81 is a two-tick pause before going back to state 1 with usbCmdCnt 0. Each
            // resend or further sample therefore starts with a new ISP-mode handshake and a fresh
            // set of 5 tries.
            if (fgUSBCmd == 81) { usbCmdTimeout++; if (usbCmdTimeout >= 2) { fgUSBCmd = 1; usbCmdCnt = 0; progressBar2.Value = 25; } }
        }
    }
}
