// 替身（stand-in）：代替产线上的移动电源本体，不是真实设备，也不是它的固件。
// USB链路替身（CH9347UsbHost.cs）和串口替身（StandInMain.cs serial）共用这一份设备逻辑：
// 按帧收下发来的命令，校验和对的帧原样回显（真机也回显）；采样命令（…09 04）稍后回报
// "ADC=" hi lo "IIC=" hi lo "CAL=" hi lo；CheckSum命令（…09 10）稍后回报 "CS=" + 4字节；
// CAL写入（…0B 08）记下新的CAL。收到的每一帧和它记下的内容（时钟、循环次数、编号、CAL、
// 擦除、特殊协议值）追加到目录下的 unit_standin.log。
// 设置文件 unit_standin.ini（每帧重读，可随时改）：
//   mode=normal|silent|absent   silent 收下不回，absent 表示设备没插
//   adc=1000  iic=1024  cal=4096（写入CAL之前回报的CAL）
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace dornevel
{
    internal class StandInUnit
    {
        public const string SettingsFile = "unit_standin.ini";
        public const string LogFile = "unit_standin.log";
        // 采样、CheckSum 的回报晚于回显到达，和真机一样
        const int ReportDelayMs = 200;
        static readonly string[] EraseNames = { "所有异常记录", "所有通用数据", "电池信息" };

        readonly string settingsPath;
        readonly string logPath;
        readonly List<byte> pending = new List<byte>();
        readonly object sync = new object();
        int cal = -1;   // -1：还没写过CAL，回报设置里的值
        int cycleCount = 0;
        byte special = 0;
        string coding = "";

        public StandInUnit(string dir)
        {
            settingsPath = Path.Combine(dir, SettingsFile);
            logPath = Path.Combine(dir, LogFile);
        }

        public bool Present
        {
            get { return Setting(ReadSettings(), "mode", "normal") != "absent"; }
        }

        /// <summary>收下主机发来的字节（可以是半帧），每凑齐一帧处理一帧；reply 把字节送回主机。</summary>
        public void Receive(byte[] data, int len, Action<byte[]> reply)
        {
            lock (sync)
            {
                for (int i = 0; i < len; i++) pending.Add(data[i]);
                byte[] frame;
                while ((frame = NextFrame()) != null) Handle(frame, reply);
            }
        }

        byte[] NextFrame()
        {
            while (pending.Count >= 8)
            {
                int n = FrameLength();
                if (n < 9)
                {
                    pending.RemoveAt(0);   // 不是帧头，丢掉一个字节再找
                    continue;
                }
                if (pending.Count < n) return null;
                byte[] frame = pending.GetRange(0, n).ToArray();
                pending.RemoveRange(0, n);
                return frame;
            }
            return null;
        }

        // 帧长：EESON... 固定9字节；xxxxxxxx "ES" 帧长在第6字节，编号帧是第6、7字节（低字节在前）
        int FrameLength()
        {
            if (Encoding.ASCII.GetString(pending.GetRange(0, 5).ToArray()) == "EESON") return 9;
            if (pending[4] != 'E' || pending[5] != 'S') return -1;
            switch (Header(pending.GetRange(0, 4).ToArray()))
            {
                case "5A5A5AA5": return pending[6] | (pending[7] << 8);
                case "A5A55A5A":
                case "A55555A5":
                case "55A555A5": return pending[6];
                default: return -1;
            }
        }

        static string Header(byte[] f)
        {
            return BitConverter.ToString(f, 0, 4).Replace("-", "");
        }

        void Handle(byte[] f, Action<byte[]> reply)
        {
            Dictionary<string, string> settings = ReadSettings();
            int n = f.Length;
            Log("RX " + BitConverter.ToString(f).Replace("-", " "));
            byte cs = 0;
            for (int i = 0; i < n - 1; i++) cs ^= f[i];
            if (cs != f[n - 1])
            {
                Log("校验和错误，丢弃");
                return;
            }
            if (Setting(settings, "mode", "normal") != "normal")
            {
                Log("不回应（mode=" + Setting(settings, "mode", "") + "）");
                return;
            }
            reply(f);
            if (f[0] == 'E')
            {
                string cmd = Encoding.ASCII.GetString(f, 5, 3);
                Log(cmd == "ISP" ? "进入ISP模式" : cmd == "OFF" ? "关闭移动电源USB" : "未知命令 " + cmd);
                return;
            }
            switch (Header(f))
            {
                case "A5A55A5A":
                    Log("时钟 20" + f[7].ToString("X2") + "-" + f[8].ToString("X2") + "-" + f[9].ToString("X2") + " "
                        + f[10].ToString("X2") + ":" + f[11].ToString("X2") + ":" + f[12].ToString("X2"));
                    break;
                case "A55555A5":
                    cycleCount = f[7] | (f[8] << 8);
                    Log("循环次数 " + cycleCount);
                    break;
                case "5A5A5AA5":
                    List<string> fields = new List<string>();
                    for (int pos = 9; pos < n - 1; )
                    {
                        int l = Math.Min(f[pos++], n - 1 - pos);
                        fields.Add(Encoding.UTF8.GetString(f, pos, l));
                        pos += l;
                    }
                    coding = string.Join(";", fields.ToArray());
                    Log("编号 " + f[8] + "节 " + coding);
                    break;
                case "55A555A5":
                    Command(f, settings, reply);
                    break;
            }
        }

        void Command(byte[] f, Dictionary<string, string> settings, Action<byte[]> reply)
        {
            int curCal = cal >= 0 ? cal : int.Parse(Setting(settings, "cal", "4096"));
            switch (f[7])
            {
                case 0:
                case 1:
                case 2:
                    Log("擦除" + EraseNames[f[7]]);
                    break;
                case 4:
                    int adc = int.Parse(Setting(settings, "adc", "1000"));
                    int iic = int.Parse(Setting(settings, "iic", "1024"));
                    Log("采样 ADC=" + adc + " IIC=" + iic + " CAL=" + curCal);
                    Later(reply, Tagged("ADC=", adc, "IIC=", iic, "CAL=", curCal));
                    break;
                case 8:
                    cal = f[8] | (f[9] << 8);
                    Log("CAL " + cal);
                    break;
                case 0x10:
                    uint sum = (uint)(cycleCount + curCal + special);
                    foreach (byte b in Encoding.UTF8.GetBytes(coding)) sum = sum * 31 + b;
                    Log("CheckSum " + sum.ToString("X8"));
                    Later(reply, Tagged("CS=", sum));
                    break;
                case 0x20:
                    special = f[8];
                    Log("特殊协议值 0x" + special.ToString("X2"));
                    break;
            }
        }

        static byte[] Tagged(string tag1, int v1, string tag2, int v2, string tag3, int v3)
        {
            List<byte> b = new List<byte>();
            b.AddRange(Encoding.ASCII.GetBytes(tag1)); b.Add((byte)(v1 >> 8)); b.Add((byte)v1);
            b.AddRange(Encoding.ASCII.GetBytes(tag2)); b.Add((byte)(v2 >> 8)); b.Add((byte)v2);
            b.AddRange(Encoding.ASCII.GetBytes(tag3)); b.Add((byte)(v3 >> 8)); b.Add((byte)v3);
            return b.ToArray();
        }

        static byte[] Tagged(string tag, uint v)
        {
            List<byte> b = new List<byte>(Encoding.ASCII.GetBytes(tag));
            b.Add((byte)(v >> 24)); b.Add((byte)(v >> 16)); b.Add((byte)(v >> 8)); b.Add((byte)v);
            return b.ToArray();
        }

        static void Later(Action<byte[]> reply, byte[] data)
        {
            Task.Delay(ReportDelayMs).ContinueWith(t => reply(data));
        }

        Dictionary<string, string> ReadSettings()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            if (!File.Exists(settingsPath)) return d;
            foreach (string line in File.ReadAllLines(settingsPath))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return d;
        }

        static string Setting(Dictionary<string, string> d, string key, string def)
        {
            string v;
            return d.TryGetValue(key, out v) && v.Length > 0 ? v : def;
        }

        void Log(string line)
        {
            File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + "\r\n");
        }
    }
}
