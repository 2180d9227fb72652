/*
 * Looks up the ordered cell serial numbers bound to a device serial number by POSTing a small JSON
 * body to a MES endpoint. The request goes either straight from this machine or through a
 * PowerShell script run on an SSH jump host. MesConfig holds the settings, which are loaded from
 * and saved to a JSON file beside the executable and normalized on both paths; it also supplies
 * the API URL, the parsed jump-host parts and the DPAPI-protected password. QueryCellSns builds
 * the body, SendRequest picks direct HTTP or an SSH transport (the system ssh executable for
 * keyless auth, SSH.NET for password auth), and ParseResponse turns the returned JSON into a
 * MesQueryResult. Errors on these paths come back as messages, not exceptions.
 */
using Microsoft.Win32;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace dornevel
{
    // ================================================================
    // MES 查询结果
    // ================================================================
    public class MesQueryResult
    {
        public bool Success;
        public string Message;
        /// <summary>
        /// Fail sets an empty array, never null. On success it holds 1 to 4 trimmed entries in the
        /// order MES listed them.
        /// </summary>
        public string[] CellSns;   // 按顺序的电芯SN列表（最多4个）; 不足4个则数组长度小于4
        /// <summary>
        /// Null when the failure happened before any response text was captured, for example a null
        /// config or an empty device SN.
        /// </summary>
        public string RawResponse; // MES原始返回, 用于日志
    }

    // ================================================================
    // MES (SN映射) 配置 —— 持久化到 mes_config.json
    // 两种连接方式：
    //   Direct   本机直连 MES API
    //   SshJump  通过 SSH 跳板机 代访问 MES API
    // ================================================================
    [DataContract]
    public class MesConfig
    {
        /// <summary>
        /// ConnectionMode and SshAuthMode are compared against these exact strings, and Normalize
        /// replaces any other value with the SSH-jump or keyless default.
        /// </summary>
        public const string ModeDirect = "Direct";
        public const string ModeSshJump = "SshJump";
        public const string AuthKeyless = "Keyless";
        public const string AuthPassword = "Password";
        public const string DefaultMesBaseUrl = "http://192.168.0.229:9999/";
        public const string DefaultSshJumpHost = "Administrator@172.16.2.196";

        /// <summary>
        /// Order fixes the key order written by Save. Members absent from a loaded file keep the
        /// values SetDefaults gave them.
        /// </summary>
        [DataMember(Order = 1)] public bool MesEnabled;          // 是否启用MES SN映射
        [DataMember(Order = 2)] public string ConnectionMode;    // ModeDirect / ModeSshJump
        [DataMember(Order = 3)] public string MesBaseUrl;        // MES API 基地址
        [DataMember(Order = 4)] public string SshJumpHost;       // SSH跳板机 user@host:port
        [DataMember(Order = 5)] public string SshAuthMode;       // AuthKeyless / AuthPassword
        /// <summary>
        /// Encrypted with DPAPI CurrentUser scope, so only the same Windows user on the same
        /// machine can decrypt it; GetSshPassword returns "" otherwise.
        /// </summary>
        [DataMember(Order = 6)] public string SshPasswordEncrypted; // DPAPI 加密后的 Base64 密码

        public MesConfig()
        {
            SetDefaults();
        }

        /// <summary>
        /// DataContractJsonSerializer does not run the constructor. Without this hook, keys missing
        /// from the file would deserialize as false or null instead of the defaults.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            SetDefaults();
        }

        private void SetDefaults()
        {
            MesEnabled = false;
            ConnectionMode = ModeSshJump; // 默认推荐跳板机方式(本机大概率连不到内网 192.168.x.x)
            MesBaseUrl = DefaultMesBaseUrl;
            SshJumpHost = DefaultSshJumpHost;
            SshAuthMode = AuthKeyless;
            SshPasswordEncrypted = "";
        }

        public static string ConfigFilePath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mes_config.json");
            }
        }

        /// <summary>
        /// A missing file, malformed JSON or a null result all fall through to a fresh default
        /// config. Exceptions while reading are swallowed.
        /// </summary>
        public static MesConfig Load()
        {
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    using (FileStream fs = File.OpenRead(ConfigFilePath))
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(MesConfig));
                        MesConfig cfg = (MesConfig)ser.ReadObject(fs);
                        if (cfg != null)
                        {
                            cfg.Normalize();
                            return cfg;
                        }
                    }
                }
            }
            catch
            {
                // 配置损坏则使用默认值
            }
            return new MesConfig();
        }

        /// <summary>
        /// Normalizes before writing, so the file never stores an unknown mode or a base URL
        /// without a trailing slash. I/O exceptions here are not caught and reach the caller.
        /// </summary>
        public void Save()
        {
            Normalize();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(MesConfig));
            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, this);
                File.WriteAllText(ConfigFilePath, Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        private void Normalize()
        {
            if (ConnectionMode != ModeDirect && ConnectionMode != ModeSshJump)
                ConnectionMode = ModeSshJump;
            if (string.IsNullOrEmpty(MesBaseUrl))
                MesBaseUrl = DefaultMesBaseUrl;
            if (!MesBaseUrl.EndsWith("/"))
                MesBaseUrl += "/";
            if (string.IsNullOrEmpty(SshJumpHost))
                SshJumpHost = DefaultSshJumpHost;
            if (SshAuthMode != AuthKeyless && SshAuthMode != AuthPassword)
                SshAuthMode = AuthKeyless;
            if (SshPasswordEncrypted == null)
                SshPasswordEncrypted = "";
        }

        public bool IsSshMode { get { return ConnectionMode == ModeSshJump; } }

        // MES API 完整地址
        public string ApiUrl
        {
            // Relies on the trailing slash that SetDefaults and Normalize guarantee.
            get { return MesBaseUrl + "api/sn-binding"; }
        }

        // 解析 SshJumpHost => 用户名/主机/端口
        public void ParseSshJumpHost(out string user, out string host, out int port)
        {
            // Example: "u@h:2222" gives user "u", host "h", port 2222, and "h" alone gives user
            // "", port 22. The split uses the last colon. A non-numeric or out-of-range suffix
            // such as "h:abc" leaves the colon in host and keeps port 22.
            user = "";
            host = SshJumpHost ?? "";
            port = 22;
            int at = host.IndexOf('@');
            if (at >= 0)
            {
                user = host.Substring(0, at);
                host = host.Substring(at + 1);
            }
            int c = host.LastIndexOf(':');
            int p;
            if (c >= 0 && int.TryParse(host.Substring(c + 1), out p) && p > 0 && p < 65536)
            {
                port = p;
                host = host.Substring(0, c);
            }
        }

        // 设置SSH密码 (存储前用 DPAPI 加密)
        public void SetSshPassword(string plain)
        {
            // Null or empty clears the stored password. Otherwise the UTF-8 bytes are
            // DPAPI-protected under the current user and stored as Base64.
            if (string.IsNullOrEmpty(plain))
            {
                SshPasswordEncrypted = "";
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(plain);
            byte[] enc = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            SshPasswordEncrypted = Convert.ToBase64String(enc);
        }

        // 获取SSH密码 (解密).失败返回空串
        public string GetSshPassword()
        {
            // Bad Base64 or a failed Unprotect yields "", which SendViaSshNet then reports as an
            // unconfigured password.
            if (string.IsNullOrEmpty(SshPasswordEncrypted))
                return "";
            try
            {
                byte[] enc = Convert.FromBase64String(SshPasswordEncrypted);
                byte[] dec = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(dec);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Copies all six persisted fields. The object initializer runs after the constructor's
        /// SetDefaults, so the copied values win.
        /// </summary>
        public MesConfig Clone()
        {
            return new MesConfig
            {
                MesEnabled = this.MesEnabled,
                ConnectionMode = this.ConnectionMode,
                MesBaseUrl = this.MesBaseUrl,
                SshJumpHost = this.SshJumpHost,
                SshAuthMode = this.SshAuthMode,
                SshPasswordEncrypted = this.SshPasswordEncrypted
            };
        }

        /// <summary>
        /// Builds a one-line summary of mode, jump host, auth kind and base URL. The password never
        /// appears in it.
        /// </summary>
        public string Describe()
        {
            if (IsSshMode)
            {
                string auth = (SshAuthMode == AuthPassword ? "有密码" : "无密码(免密)");
                return "SSH跳板[" + SshJumpHost + ", " + auth + "] → " + MesBaseUrl;
            }
            return "直连 " + MesBaseUrl;
        }
    }

    // ================================================================
    // MES SN 绑定数据结构
    // ================================================================
    [DataContract]
    internal class SnBindingData
    {
        /// <summary>
        /// Members carry no explicit Name, so the JSON keys must match these lower-case field names
        /// exactly.
        /// </summary>
        [DataMember] public string deviceSn;    // 整机电池SN
        [DataMember] public string cellSns;     // 电芯SN串,分号分隔, 按1#~4#顺序
    }

    [DataContract]
    internal class SnBindingResponse
    {
        /// <summary>
        /// ParseResponse treats anything but 200 as failure.
        /// </summary>
        [DataMember] public int code;            // 200 成功
        [DataMember] public string message;
        [DataMember] public SnBindingData data;
    }

    // ================================================================
    // MES 客户端：POST /api/sn-binding, 根据整机SN 查询 4个电芯SN
    // 直连模式由本机请求; SSH模式由跳板机执行请求
    // ================================================================
    public static class MesClient
    {
        // 默认超时毫秒数
        private const int DefaultTimeoutMs = 10000;

        // 按整机SN查询4个电芯SN. config 为空时返回失败
        public static MesQueryResult QueryCellSns(MesConfig cfg, string deviceSn)
        {
            // Uses the 10000 ms default timeout.
            return QueryCellSns(cfg, deviceSn, DefaultTimeoutMs);
        }

        public static MesQueryResult QueryCellSns(MesConfig cfg, string deviceSn, int timeoutMs)
        {
            if (cfg == null) return Fail("MES配置为空", null);
            if (string.IsNullOrEmpty(deviceSn)) return Fail("整机SN为空", null);

            // The body is assembled by hand, so EscapeJson keeps the SN inside its quotes.
            // Example: ab"c becomes {"deviceSn":"ab\"c"}.
            string body = "{\"deviceSn\":\"" + EscapeJson(deviceSn) + "\"}";
            string raw;
            // A non-null err means a transport failure. raw may still hold the remote output,
            // because the SSH paths set it before checking the exit code, and it is kept for
            // logging.
            string err = SendRequest(cfg, cfg.ApiUrl, body, timeoutMs, out raw);
            if (err != null) return Fail(err, raw);

            return ParseResponse(raw);
        }

        // 测试连接 (直连模式探测MES地址可达; SSH模式测试跳板机可用)
        public static bool TestConnection(MesConfig cfg, out string message)
        {
            return TestConnection(cfg, out message, DefaultTimeoutMs);
        }

        /// <summary>
        /// message is assigned on every return path.
        /// </summary>
        public static bool TestConnection(MesConfig cfg, out string message, int timeoutMs)
        {
            message = "";
            if (cfg == null) { message = "MES配置为空"; return false; }

            // The script reports MES_REACHABLE when the root URL downloads, and also when the
            // server answered with an HTTP error status. With no response at all, it writes to
            // stderr and exits 3, so the transport returns an error.
            if (cfg.IsSshMode)
            {
                // 在跳板机上访问一次MES根地址, 验证SSH隧道+远端网络双通
                string script = "try { $wc = New-Object System.Net.WebClient; $wc.DownloadData('" + PsEscape(cfg.MesBaseUrl) + "') | Out-Null; [System.Console]::Out.Write('MES_REACHABLE') } catch [System.Net.WebException] { if ($_.Exception.Response -ne $null) { [System.Console]::Out.Write('MES_REACHABLE') } else { [System.Console]::Error.Write('MES_UNREACHABLE: ' + $_.Exception.Message); exit 3 } } catch { [System.Console]::Error.Write('MES_ERROR: ' + $_.Exception.Message); exit 3 }";
                string raw;
                string err = SendViaSshTransport(cfg, BuildRemoteCommandLine(script), timeoutMs, out raw);
                if (err != null)
                {
                    message = err;
                    return false;
                }
                // A case-insensitive substring search, so surrounding output or newlines do not
                // matter.
                if (raw != null && raw.IndexOf("MES_REACHABLE", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    message = "SSH跳板 [" + cfg.SshJumpHost + "] 认证通过, 跳板机访问 MES 正常";
                    return true;
                }
                message = "跳板机已连接, 但未确认MES可达: " + raw;
                return false;
            }
            else
            {
                // 直连模式: 直接探测 MES 根路径
                try
                {
                    System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(cfg.MesBaseUrl);
                    req.Method = "GET";
                    req.Timeout = timeoutMs;
                    // Any response counts as online. An HTTP error status arrives as a
                    // WebException that carries a Response, and is handled below as success too.
                    // Only timeouts, refusals or name failures make this false.
                    using (req.GetResponse()) { message = "直连成功, MES服务响应正常"; return true; }
                }
                catch (System.Net.WebException wex)
                {
                    if (wex.Response != null)
                    {
                        message = "直连成功, MES服务在线(HTTP " + (int)((System.Net.HttpWebResponse)wex.Response).StatusCode + ")";
                        wex.Response.Close();
                        return true;
                    }
                    message = "直连失败: " + wex.Message;
                    return false;
                }
                catch (Exception ex)
                {
                    message = "直连异常: " + ex.Message;
                    return false;
                }
            }
        }

        // ---------------- 内部方法 ----------------

        private static string SendRequest(MesConfig cfg, string url, string body, int timeoutMs, out string responseText)
        {
            if (cfg.IsSshMode)
            {
                // 通过 SSH 跳板机 请求MES, 绕过内网直通限制
                string script = BuildRemotePostScript(url, body);
                return SendViaSshTransport(cfg, BuildRemoteCommandLine(script), timeoutMs, out responseText);
            }
            else
            {
                return SendDirect(url, body, timeoutMs, out responseText);
            }
        }

        // 直连模式：本机直接请求MES => 网络不可达会卡到超时
        private static string SendDirect(string url, string body, int timeoutMs, out string responseText)
        {
            // Stays null unless a response body was read.
            responseText = null;
            try
            {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = timeoutMs;
                byte[] payload = Encoding.UTF8.GetBytes(body);
                // The length is the byte count after UTF-8 encoding, not the character count, so
                // non-ASCII SNs are sent whole.
                req.ContentLength = payload.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(payload, 0, payload.Length); }
                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    responseText = ReadAll(resp.GetResponseStream());
                }
                return null;
            }
            catch (System.Net.WebException wex)
            {
                // An HTTP error status with a body is returned as success, so ParseResponse can
                // read MES's own code and message. If reading that body fails, it falls through to
                // the generic failure text.
                if (wex.Response != null)
                {
                    try { responseText = ReadAll(wex.Response.GetResponseStream()); wex.Response.Close(); return null; }
                    catch { }
                }
                return "HTTP请求失败: " + wex.Message;
            }
            catch (Exception ex)
            {
                return "HTTP请求异常: " + ex.Message;
            }
        }

        // 通过 SSH 跳板机 转发请求: 在跳板机上执行 PowerShell 脚本, 由跳板机去访问 MES API
        // 免密=系统 OpenSSH(ssh.exe)  密码=SSH.NET(强制用户名+密码)
        private static string SendViaSshTransport(MesConfig cfg, string remoteCmdLine, int timeoutMs, out string responseText)
        {
            // Any value other than AuthPassword takes the ssh executable path. Normalize limits
            // the field to the two constants.
            if (cfg.SshAuthMode == MesConfig.AuthPassword)
                return SendViaSshNet(cfg, remoteCmdLine, timeoutMs, out responseText);
            else
                return SendViaSshExe(cfg, remoteCmdLine, timeoutMs, out responseText);
        }

        // 调系统 OpenSSH ssh.exe(复用本机公钥免密登录)
        private static string SendViaSshExe(MesConfig cfg, string remoteCmdLine, int timeoutMs, out string responseText)
        {
            responseText = null;
            string user, host; int port;
            cfg.ParseSshJumpHost(out user, out host, out port);
            if (string.IsNullOrEmpty(host))
                return "SSH跳板机地址为空，请在MES设置中填写";

            string target = string.IsNullOrEmpty(user) ? host : (user + "@" + host);
            // BatchMode=yes makes ssh fail instead of prompting for a password. ConnectTimeout is
            // 8 seconds. accept-new records unseen host keys but refuses changed ones, which
            // KnownHostAccepts mirrors for the password path.
            string sshArgs = "-o BatchMode=yes -o ConnectTimeout=8 -o StrictHostKeyChecking=accept-new";
            if (port != 22)
                sshArgs += " -p " + port;
            // remoteCmdLine contains only the PowerShell command and Base64 text, so it needs no
            // extra quoting. ssh joins the trailing arguments into the remote command.
            sshArgs += " " + target + " " + remoteCmdLine;

            Process p = new Process();
            p.StartInfo.FileName = "ssh";
            p.StartInfo.Arguments = sshArgs;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;

            StringBuilder sbOut = new StringBuilder();
            StringBuilder sbErr = new StringBuilder();
            // Output arrives line by line on background threads; the added newlines are trimmed
            // later.
            p.OutputDataReceived += delegate (object s, DataReceivedEventArgs ev) { if (ev.Data != null) sbOut.AppendLine(ev.Data); };
            p.ErrorDataReceived += delegate (object s, DataReceivedEventArgs ev) { if (ev.Data != null) sbErr.AppendLine(ev.Data); };

            try
            {
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // Allows the request timeout plus the 10000 ms default for connection setup.
                // Example: timeoutMs 10000 waits up to 20000 ms before killing ssh.
                if (!p.WaitForExit(timeoutMs + DefaultTimeoutMs))
                {
                    try { p.Kill(); } catch { }
                    return "SSH跳板机响应超时";
                }
                // The parameterless WaitForExit waits until the redirected streams hit
                // end-of-file, so sbOut and sbErr are complete before they are read.
                p.WaitForExit(); // 确保异步输出全部读完
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return "未找到 ssh 命令，请确认已安装 Windows OpenSSH 客户端";
            }
            catch (Exception ex)
            {
                return "SSH调用异常: " + ex.Message;
            }

            string err = sbErr.ToString().Trim();
            responseText = sbOut.ToString().Trim();

            // The remote scripts exit 3 on MES errors, and ssh itself exits non-zero on connection
            // or auth failures. stderr is preferred in the message, with stdout as fallback.
            if (p.ExitCode != 0)
                return "SSH跳板调用失败(退出码 " + p.ExitCode + "): " + (err.Length > 0 ? err : responseText);
            if (responseText.Length == 0)
                return "跳板机无响应输出" + (err.Length > 0 ? ": " + err : "");
            return null; // 成功
        }

        // 调 SSH.NET, 强制用户名+密码认证
        private static string SendViaSshNet(MesConfig cfg, string remoteCmdLine, int timeoutMs, out string responseText)
        {
            responseText = null;
            string user, host; int port;
            cfg.ParseSshJumpHost(out user, out host, out port);
            if (string.IsNullOrEmpty(host))
                return "SSH跳板机地址为空，请在MES设置中填写";
            // A fixed default user name is used when the host string had no "user@" part.
            if (string.IsNullOrEmpty(user)) user = "Administrator";

            string password = cfg.GetSshPassword();
            if (string.IsNullOrEmpty(password))
                return "未配置SSH密码，请在MES设置中填写密码";

            try
            {
                PasswordAuthenticationMethod pwdAuth = new PasswordAuthenticationMethod(user, password);
                ConnectionInfo ci = new ConnectionInfo(host, port, user, new AuthenticationMethod[] { pwdAuth });
                // ci.Timeout governs connecting, and CommandTimeout below governs the remote
                // command. Both take timeoutMs.
                ci.Timeout = TimeSpan.FromMilliseconds(timeoutMs);

                using (SshClient client = new SshClient(ci))
                {
                    // 和免密模式的 ssh.exe 一样按 known_hosts 认跳板机的主机密钥
                    client.HostKeyReceived += delegate (object s, HostKeyEventArgs e) { e.CanTrust = KnownHostAccepts(host, port, e.HostKeyName, e.HostKey); };
                    client.Connect();
                    using (SshCommand cmd = client.CreateCommand(remoteCmdLine))
                    {
                        cmd.CommandTimeout = TimeSpan.FromMilliseconds(timeoutMs);
                        // Execute returns remote stdout. Error and ExitStatus are read after it
                        // returns, so they refer to the finished command.
                        string result = cmd.Execute();
                        string err = cmd.Error;
                        int exit = cmd.ExitStatus;
                        responseText = (result ?? "").Trim();

                        if (exit != 0)
                            return "跳板机远程执行失败(退出码 " + exit + "): " + (err ?? "").Trim();
                        if (responseText.Length == 0)
                            return "跳板机无响应输出";
                        return null; // 成功
                    }
                }
            }
            catch (SshAuthenticationException)
            {
                return "SSH认证失败: 用户名或密码错误";
            }
            catch (SshConnectionException scx)
            {
                return "SSH连接失败: " + scx.Message;
            }
            catch (SocketException sox)
            {
                return "SSH网络错误: " + sox.Message;
            }
            catch (Exception ex)
            {
                return "SSH调用异常: " + ex.Message;
            }
        }

        // 读本机 OpenSSH 的 ~/.ssh/known_hosts (含哈希过的主机名), 同 StrictHostKeyChecking=accept-new:
        // 记过的同类型密钥必须一致; 没记过的首次连接时记下
        private static bool KnownHostAccepts(string host, int port, string keyName, byte[] key)
        {
            // known_hosts writes non-default ports as "[host]:port". Example: host h, port 2222
            // becomes "[h]:2222".
            string name = port == 22 ? host : "[" + host + "]:" + port;
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");
            string keyText = Convert.ToBase64String(key);
            bool known = false;
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // Expected fields are host names, key type and Base64 key. Lines with fewer
                    // fields, a different key type or a non-matching host are skipped.
                    string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length < 3 || f[1] != keyName || !KnownHostNameMatches(f[0], name)) continue;
                    // Any matching line with the same key accepts at once, even if other lines
                    // list a different key for this host.
                    if (f[2] == keyText) return true;
                    known = true;
                }
            }
            // The host already has a key of this type on record, and none of them matched, so the
            // key is rejected as changed.
            if (known) return false;
            // Creates the .ssh folder if needed and appends an unhashed entry, so the next
            // connection finds the key through the comma-list branch.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, name + " " + keyName + " " + keyText + "\n");
            return true;
        }

        // known_hosts 的主机名栏: 逗号分隔的名字, 或 |1|盐|HMAC-SHA1
        private static bool KnownHostNameMatches(string field, string name)
        {
            // The hashed form "|1|salt|hash" splits into four parts with an empty first one. The
            // Base64 salt is the HMAC key, and the host name is hashed with it and compared to the
            // stored Base64 hash.
            string[] h = field.Split('|');
            if (h.Length == 4 && h[1] == "1")
            {
                using (HMACSHA1 mac = new HMACSHA1(Convert.FromBase64String(h[2])))
                    return Convert.ToBase64String(mac.ComputeHash(Encoding.UTF8.GetBytes(name))) == h[3];
            }
            // Plain entries match by exact string equality against each comma-separated name;
            // patterns are not expanded.
            return Array.IndexOf(field.Split(','), name) >= 0;
        }

        // 生成远端 PowerShell 脚本: 在跳板机上 POST JSON → MES API, 输出响应体
        private static string BuildRemotePostScript(string url, string body)
        {
            // URL and body sit inside PowerShell single-quoted strings, which is why both pass
            // through PsEscape. HTTP error bodies go to stdout so ParseResponse sees them as
            // SendDirect would. Only failures with no response write to stderr and exit 3.
            return "try { " +
                "$wc = New-Object System.Net.WebClient; " +
                "$wc.Headers['Content-Type'] = 'application/json; charset=utf-8'; " +
                "$resp = $wc.UploadData('" + PsEscape(url) + "', 'POST', [System.Text.Encoding]::UTF8.GetBytes('" + PsEscape(body) + "')); " +
                "[System.Console]::Out.Write([System.Text.Encoding]::UTF8.GetString($resp)) " +
                "} catch [System.Net.WebException] { " +
                "$r = $_.Exception.Response; " +
                "if ($r -ne $null) { $sr = New-Object System.IO.StreamReader($r.GetResponseStream(), [System.Text.Encoding]::UTF8); [System.Console]::Out.Write($sr.ReadToEnd()) } " +
                "else { [System.Console]::Error.Write('MES_HTTP_ERROR: ' + $_.Exception.Message); exit 3 } " +
                "} catch { [System.Console]::Error.Write('MES_ERROR: ' + $_.Exception.Message); exit 3 }";
        }

        // 编码为 PowerShell -EncodedCommand : 彻底规避服务器命令行引号解析问题
        private static string BuildRemoteCommandLine(string psScript)
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces. The result holds only Base64 characters, so no remote shell quoting can
            // alter it.
            string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(psScript));
            return "powershell -NoProfile -ExecutionPolicy Bypass -EncodedCommand " + b64;
        }

        private static string PsEscape(string s)
        {
            // Inside a single-quoted PowerShell string, a doubled quote is a literal quote.
            // Example: a'b becomes a''b. Null becomes "".
            return (s ?? "").Replace("'", "''");
        }

        // 解析MES响应 (JSON):
        // 成功: {"code":200, "message":"...", "data":{"deviceSn":"...","cellSns":"CELL1;CELL2;CELL3;CELL4"}}
        // 失败: code 非 200 或 data 为空
        private static MesQueryResult ParseResponse(string responseText)
        {
            if (string.IsNullOrEmpty(responseText))
                return Fail("MES返回为空", responseText);

            // 提取首个 JSON 对象 (兼容响应前有无关字符)
            string trimmed = responseText.Trim();
            // Leading noise before the first brace is dropped. If there is no brace, the text is
            // left as is and the deserializer's exception becomes a parse failure.
            int brace = trimmed.IndexOf('{');
            if (brace > 0) trimmed = trimmed.Substring(brace);

            SnBindingResponse resp;
            try
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SnBindingResponse));
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(trimmed)))
                {
                    resp = (SnBindingResponse)ser.ReadObject(ms);
                }
            }
            catch (Exception ex)
            {
                return Fail("MES响应解析失败: " + ex.Message, responseText);
            }

            if (resp == null) return Fail("MES响应为空", responseText);
            // Requires code 200, a data object and a non-empty cellSns. The failure text prefers
            // MES's own message and otherwise shows the code.
            if (resp.code != 200 || resp.data == null || string.IsNullOrEmpty(resp.data.cellSns))
                return Fail(string.IsNullOrEmpty(resp.message) ? "MES返回错误码 " + resp.code : resp.message, responseText);

            // Example: "C1; C2;;C3" splits to "C1", " C2", "C3" because the empty entry is
            // removed, and trimming then gives C1, C2, C3.
            string[] parts = resp.data.cellSns.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
            if (parts.Length == 0) return Fail("MES返回的电芯SN为空", responseText);
            // More than four is rejected, but fewer are accepted, so callers must check
            // CellSns.Length.
            if (parts.Length > 4) return Fail("MES返回电芯数量(" + parts.Length + ")超过4节，无法处理", responseText);

            return new MesQueryResult
            {
                Success = true,
                Message = resp.message,
                CellSns = parts,
                RawResponse = responseText
            };
        }

        private static MesQueryResult Fail(string msg, string raw)
        {
            // CellSns is an empty array rather than null, so callers can read Length without a
            // null check.
            return new MesQueryResult { Success = false, Message = msg, CellSns = new string[0], RawResponse = raw };
        }

        private static string ReadAll(Stream s)
        {
            // Disposing the reader also closes the underlying response stream.
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8)) { return sr.ReadToEnd(); }
        }

        private static string EscapeJson(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
