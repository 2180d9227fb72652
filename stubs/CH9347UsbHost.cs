// 替身（stand-in）：代替 CH9347 USB转串口桥的驱动和它后面的移动电源，不是真实的USB链路。
// 写给设备的每一帧交给 StandInUnit（设备逻辑，与串口替身共用）；设备的回复经打开时登记的
// 读回调送回，回调形状与 Form1.mPCH9347ReadCallBackFun 相同。
// 设置与日志在程序目录下：unit_standin.ini（mode=absent 时打开失败，即“未连接”）、unit_standin.log。
using System;

namespace dornevel
{
    internal class CH9347UsbHost
    {
        readonly StandInUnit unit = new StandInUnit(AppDomain.CurrentDomain.BaseDirectory);
        Form1.mPCH9347ReadCallBackFun readCallBack;

        /// <summary>打开设备并登记读回调；设备不在时返回 false。</summary>
        public bool Open(Form1.mPCH9347ReadCallBackFun callBack)
        {
            if (!unit.Present) return false;
            readCallBack = callBack;
            return true;
        }

        public bool WriteDataToDevice(int index, byte[] data, uint len, int timeoutMs)
        {
            if (readCallBack == null || !unit.Present) return false;
            unit.Receive(data, (int)len, Reply);
            return true;
        }

        unsafe void Reply(byte[] data)
        {
            fixed (byte* p = data)
            {
                readCallBack(0, p, (uint)data.Length);
            }
        }
    }
}
