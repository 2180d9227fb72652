/*
 * Declares the static state shared by the main form: receive buffers and the hex markers that
 * start each frame type, per-device timers and flags, USB heartbeat and calibration bookkeeping,
 * model config lists, and result colors and fonts. Nearly every field is static, so all Form1
 * instances and all threads share one copy, and values persist until something reassigns them.
 * Only _rxAccum has a lock of its own; nothing else here is synchronized.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace dornevel
{
    public partial class Form1 : Form
    {
        public static int fgPrint = 0;
        public static int Receivebufferstart = 0;
        public static int Receivebufferstop = 0;
        public static int ConfigCompletecnt = 0;
        public static int Test_Time_cnt = 0;
        public static int Test_Time_cnt2 = 0;
        public static int Test_Time_cnt_1 = 30000;
        public static int Test_Time_cnt_2 = 10000;

        public static int TxPower = 0;
        public static int RxPower = 0;
        public static int TestStart = 0;
        static string TextMode = "请选择配置档";
        static string directory_path = null;
        // 线程安全的聚合缓冲
        static readonly System.Text.StringBuilder _rxAccum = new System.Text.StringBuilder(8 * 1024);
        /// <summary>
        /// Guards _rxAccum. StringBuilder has no internal locking, so every append, read or clear
        /// of it must run inside lock (_rxAccumLock). Both fields are readonly, so the lock target
        /// never changes, and 8 * 1024 = 8192 is only the starting capacity.
        /// </summary>
        static readonly object _rxAccumLock = new object();
        static string PacketHard = "<";
        static string PacketStart = ">";
        static string PacketStop = "r\n";
        /// <summary>
        /// The markers are hex text: each is 12 uppercase characters, which is six bytes, so they
        /// match hex-encoded receive data rather than raw bytes. All seven share their last two
        /// bytes and differ only in the first four.
        /// </summary>
        static string uartstart = "FFFFFFFF4553";
        static string uarterrorstart = "5A5A5A5A4553";
        static string uarterror2start = "5AFF5AFF4553";
        static string uartolderrorstart = "A5A5A5A54553";
        static string uartbatlogstart = "5A5AA5A54553";
        static string uartbatRTC = "A5A55A5A4553";
        static string uartbatCoding = "5A5A5AA54553";
        static int fgisp = 0;
        public static int PacketConfigComplete = 1;
        public static int Packetcnt = 0;
        public static int batnumber = 0;
        /// <summary>
        /// Fixed at 200 bytes, so valid indexes are 0..199; any index past that throws
        /// IndexOutOfRangeException.
        /// </summary>
        static byte[] ispdata = new byte[200];
        public static int isplen = 0;
        private static string[,] Config_Arr = new string[14, 9];
        /// <summary>
        /// 513 bytes, so valid indexes are 0..512. USB_RXlen is unsigned, so a length computed by
        /// subtraction that goes below zero wraps to a large value instead of going negative.
        /// </summary>
        public static byte[] g_sRXbuf = new byte[513];//接收串口缓冲
        public static uint USB_RXlen = 0;
        public static int intArr = 0;
        public static int intArrstop = 0;
        /// <summary>
        /// 最近一帧完成解析得到的电池码。
        /// </summary>
        static string lastParsedBatteryCode = null;
        /// <summary>
        /// 最近一帧完成解析得到的电池厂区，配合 <see cref="lastParsedBatteryCode"/> 使用。
        /// </summary>
        static string lastParsedBatteryFactory = null;
        /// <summary>
        /// 最近一帧完成解析得到的生产日期，配合 <see cref="lastParsedBatteryCode"/> 使用。
        /// </summary>
        static string lastParsedBatteryDate = null;
        /// <summary>
        /// 最近一帧的解析结果。
        /// </summary>
        static bool lastParsedBatteryResult = false;
        public static int lanhemode = 0;
        public static bool fgdecode = false;
        public static string lanhedata = null;
        public static int lanhelen = 0;
        static int lanheMode1Tick = 0;
        public static int lanhemodecnt = 0;

        static int lanheSyncSentTick = 0;
        static int lanheSyncRetryCount = 0;
        static int lanheLastFrameTick = 0;
        static bool lanheSyncPaused = false;
        static bool isLanHeDevice = false;

        // ---------- USB 心跳指示灯 ----------
        static int usbHeartbeatProbeState = 0;
        static int usbHeartbeatProbeTimeout = 0;
        static int usbHeartbeatProbeRetry = 0;
        static string usbHeartbeatSavedSsss = null;
        static string usbHeartbeatSavedSrtPrintdte = null;
        static int usbHeartbeatSavedFgPrint = 0;
        static int usbHeartbeatLast = 0;
        static bool usbHeartbeatFirst = true;
        static int usbHeartbeatCooldownUntil = 0;
        static bool waitFirstDataForLanHeHB = false;
        static bool usbHeartbeatWaitFirstPacket = true;
        static bool lanheFrameHasException = false;
        static string lanheFrameExceptionDetail = null;
        /// <summary>
        /// One parser instance is shared by the whole process. readonly fixes which object it is,
        /// not its internal state, so any parse state it keeps carries over between frames.
        /// </summary>
        static readonly WeiDuLiParser wdlParser = new WeiDuLiParser();
        static bool isWeiDuLiDevice = false;
        // 历史异常统计
        static int wdlExcTotal = 0;
        /// <summary>
        /// SortedDictionary keeps its keys in ascending order, so enumerating it lists the records
        /// by increasing int key. Assigning through the indexer replaces an existing key's text,
        /// while Add with an existing key throws ArgumentException.
        /// </summary>
        static readonly System.Collections.Generic.SortedDictionary<int, string> wdlExcRecords =
            new System.Collections.Generic.SortedDictionary<int, string>();
        static int diagLastTick = 0;
        static int packetcntStuckTick = 0;
        static int wdlHbNextTick = 0;
        static int wdlHbSendCount = 0;
        static bool zalritixDeviceSeen = false;

        /// <summary>
        /// Indexing with a value from 0 to 15 gives its uppercase hex digit; for example, 12 gives
        /// 'C'. The upper case matches the frame markers above, which are also uppercase.
        /// </summary>
        private static readonly char[] _hexTable = "0123456789ABCDEF".ToCharArray();
        static int fgbj = 0;
        static int isptimeout = 0;
        static int ispNoRespCount = 0;
        //自定义命令开关
        static int fgUSBCmd = 0;
        static int usbCmdType = 0;
        static int usbCmdCycleCount = 0;
        static int usbCmdCnt = 0;     //发送命令计数
        static int usbCmdTimeout = 0; //发送命令超时计数
        static byte[] usbCmdTxData = new byte[16];//USB命令发送的帧（等它的回显）
        static int usbCmdTxLen = 0;   //USB命令发送的帧长度
        static int fgUSBCmdResp = 0;  //USB命令响应标志
        static int usbCalAttempt = 0;
        static int usbCalCount = 0;
        static int usbCalNoRespCount = 0;
        static bool usbCalResendPending = false;
        static int usbCalWriteNoRespCount = 0;
        static int usbCalSampleCount = 10;
        static ushort[] usbCalResults = new ushort[300];
        static ushort usbCalFinal = 0;
        static string usbCheckSumResult = "";
        static bool autoCalibrateAfterErase = false;
        static byte usbSpecialProtocolValue = 0;
        static bool autoCalAutoStarted = false;
        static int calGateErrorLogCount = 0;
        static int calGateOldErrorCount = 0;
        static int calGateCleanCount = 0;
        static bool calOnConnectArmed = false;
        static bool calGatePending = false;
        static int autoCalRunCount = 0;
        static int beforetxt = 0;
        // ---------- 型号配置档 ----------
        static int fgModelSet = 0;
        /// <summary>
        /// These four lists are separate objects. Entry i of each describes the same model only if
        /// every load appends to all four in step and clears all four together. readonly fixes the
        /// list objects, not their contents.
        /// </summary>
        static readonly List<string> modelConfigNames = new List<string>();
        static readonly List<int> modelConfigCounts = new List<int>();
        static readonly List<string> modelConfigCodes = new List<string>();
        static readonly List<List<string>> modelConfigFlags = new List<List<string>>();
        static int modelConfigDefault = 1;
        static bool loadingModelConfig = false;
        
        static int fgRTC = 0;
        // 型号配置档文件名（程序目录下）
        private const string MODEL_CONFIG_FILE = "updatamodel.txt";
        // autoupdatamode 等一帧回显的节拍数（timer1 每拍 20ms，共 1 秒）
        private const int USB_HB_PROBE_TIMEOUT = 50;
        static string rxHexText = null;
        static int ispcnt = 0;
        static int fgNewPack = 0;
        static string BatModel = null;
        public static int USBPortSet = 0;
        public static int SerialPortSet = 0;
        static readonly CH9347UsbHost _usbHost = new CH9347UsbHost();
        static bool isTelleRaDevice = false;
        static bool isCalroRelDevice = false;
        // 产测配置与是否已结束（产测流程由设备上报帧驱动）
        static object _testPassConfig = null;
        static bool _testPassSettled = false;
        // Form2 的曲线日志读取
        public int Config_Arr_axisy = 0;
        public int Config_Arr_axisy_stop = 0;
        private enum MesStatusKind { Idle = 0, Querying = 1, Ok = 2, Error = 3 }

        // 结果配色：通过 = 深绿 #4CAF50；不通过 = 深红 #E53935；待机 = 灰，白底
        static readonly Color TestPassColor  = Color.FromArgb(76, 175, 80);   // 深绿
        /// <summary>
        /// FromArgb with three arguments sets alpha to 255, so these colors are fully opaque.
        /// </summary>
        static readonly Color TestFailColor  = Color.FromArgb(229, 57, 53);   // 深红
        static readonly Color TestIdleColor  = Color.Gray;                    // 灰
        static readonly Color TestIdleBack   = Color.White;
        static readonly Font BigResultFont = new Font("黑体", 36f, FontStyle.Bold);
        static readonly Font SmallResultFont = new Font("黑体", 8f, FontStyle.Bold);
        /// <summary>
        /// The explicit values 0..4 let an int cast straight to a mode; for example, (WorkMode)3 is
        /// WorkMode_M3. Casting 5 gives an unnamed value without any error.
        /// </summary>
        public enum WorkMode
        {
            WorkMode_M0 = 0,
            WorkMode_M1 = 1,
            WorkMode_M2 = 2,
            WorkMode_M3 = 3,
            WorkMode_M4 = 4
        }

        /// <summary>
        /// 电池返回数据回调
        /// </summary>
        public unsafe delegate void mPCH9347ReadCallBackFun(byte cmd, byte* buf, uint len);
    }
}
