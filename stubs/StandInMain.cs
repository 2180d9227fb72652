// 替身（stand-in）程序，不是真实的 MES 服务器，也不是真实的移动电源：
//   mono standin.exe mes <端口> <绑定文件>
//       MES服务器替身，只监听 127.0.0.1:<端口>。POST /api/sn-binding {"deviceSn":"…"} 按绑定文件回
//       {"code":200,"message":"ok","data":{"deviceSn":"…","cellSns":"A;B"}}；不认识的SN回 HTTP 404 和
//       {"code":404,"message":"…"}；GET / 回 200（给“测试连接”用）。
//       绑定文件每行：整机SN 电芯SN1;电芯SN2;…（每次请求都重读，# 开头为注释）
//   mono standin.exe serial <串口设备> [目录]
//       串口另一端的移动电源（用 socat 造一对 pty），设备逻辑与 USB 替身相同（StandInUnit）；
//       设置与日志在 [目录]（默认本程序目录）下的 unit_standin.ini / unit_standin.log。
using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace dornevel
{
    static class StandInMain
    {
        [DataContract]
        class BindingRequest
        {
            [DataMember] public string deviceSn;
        }

        [DataContract]
        class BindingData
        {
            [DataMember] public string deviceSn;
            [DataMember] public string cellSns;
        }

        [DataContract]
        class BindingResponse
        {
            [DataMember(Order = 1)] public int code;
            [DataMember(Order = 2)] public string message;
            [DataMember(Order = 3)] public BindingData data;
        }

        static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "mes")
            {
                RunMes(int.Parse(args[1]), args[2]);
                return 0;
            }
            if (args.Length >= 2 && args[0] == "serial")
            {
                RunSerial(args[1], args.Length >= 3 ? args[2] : AppDomain.CurrentDomain.BaseDirectory);
                return 0;
            }
            Console.Error.WriteLine("用法: standin.exe mes <端口> <绑定文件> | standin.exe serial <串口设备> [目录]");
            return 2;
        }

        static void RunMes(int port, string bindingsPath)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("MES替身已启动 http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    Answer(ctx, bindingsPath);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                ctx.Response.Close();
            }
        }

        static void Answer(HttpListenerContext ctx, string bindingsPath)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath;
            if (req.HttpMethod == "GET" && path == "/")
            {
                Write(ctx, 200, Encoding.UTF8.GetBytes("MES stand-in"));
                return;
            }
            if (req.HttpMethod != "POST" || path != "/api/sn-binding")
            {
                Write(ctx, 404, Json(new BindingResponse { code = 404, message = "没有这个接口: " + req.HttpMethod + " " + path }));
                return;
            }
            BindingRequest q = (BindingRequest)new DataContractJsonSerializer(typeof(BindingRequest)).ReadObject(req.InputStream);
            string sn = q.deviceSn ?? "";
            string cells = Lookup(bindingsPath, sn);
            Console.WriteLine("查询 " + sn + " -> " + (cells ?? "无绑定"));
            if (cells == null)
                Write(ctx, 404, Json(new BindingResponse { code = 404, message = "未找到整机SN " + sn + " 的绑定" }));
            else
                Write(ctx, 200, Json(new BindingResponse { code = 200, message = "ok", data = new BindingData { deviceSn = sn, cellSns = cells } }));
        }

        static string Lookup(string bindingsPath, string sn)
        {
            foreach (string raw in File.ReadAllLines(bindingsPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split(new char[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && parts[0] == sn) return parts[1].Trim();
            }
            return null;
        }

        static byte[] Json(BindingResponse resp)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(BindingResponse)).WriteObject(ms, resp);
                return ms.ToArray();
            }
        }

        static void Write(HttpListenerContext ctx, int status, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        static void RunSerial(string device, string dir)
        {
            StandInUnit unit = new StandInUnit(dir);
            SerialPort port = new SerialPort(device, 115200);
            port.Open();
            Console.WriteLine("串口替身已打开 " + device);
            byte[] buf = new byte[256];
            while (true)
            {
                int n = port.Read(buf, 0, buf.Length);
                unit.Receive(buf, n, data =>
                {
                    lock (port) port.Write(data, 0, data.Length);
                });
            }
        }
    }
}
