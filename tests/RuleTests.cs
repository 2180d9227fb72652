/*
 * Calls internal helpers of the program through reflection and checks their rules directly. The
 * helpers cover matching an echo frame in a hex string buffer, the enterprise code lookup,
 * splitting the SSH jump host and loading a MES config file that is incomplete or broken.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace dornevel.Tests
{
    public class RuleTests
    {
        static readonly Assembly Program = typeof(Form1).Assembly;

        static bool Match(ref string buffer, string expectedHex)
        {
            // Match takes its buffer by ref, so the lookup names a by-ref string parameter. Invoke
            // writes the new buffer into args[0], which is then copied back to the caller.
            MethodInfo m = Program.GetType("dornevel.EchoFrameMatcher").GetMethod("Match", new[] { typeof(string).MakeByRefType(), typeof(string) });
            object[] args = { buffer, expectedHex };
            bool r = (bool)m.Invoke(null, args);
            buffer = (string)args[0];
            return r;
        }

        [Fact]
        public void EchoSplitOverTwoReadsIsMatchedAndTheRestKept()
        {
            string buf = "0011A5A5";
            Assert.False(Match(ref buf, "A5A55A5A4553"));
            Assert.Equal("A5A5", buf);          // 只留可能是下一包头的尾部
            // Appending the rest of the frame plus "FF" gives a full match, and only the bytes
            // after the frame stay in the buffer.
            buf += "5A5A4553FF";
            Assert.True(Match(ref buf, "A5A55A5A4553"));
            Assert.Equal("FF", buf);
            // When there is no full frame and no tail that could start one, the buffer comes back
            // null.
            buf = "0011223";
            Assert.False(Match(ref buf, "A5A55A5A4553"));
            Assert.Null(buf);
        }

        static string FindName(string code)
        {
            return (string)Program.GetType("dornevel.EnterpriseCodeTable").GetMethod("FindName").Invoke(null, new object[] { code });
        }

        [Fact]
        public void EnterpriseCodeLookupUsesTheUpperCasedFourCharPrefix()
        {
            // Codes shorter than four characters and null both give null. "00zd" shows that the
            // prefix is upper-cased, "0078ABC123" that only the first four characters count, and "
            // 0078" that a leading space shifts the prefix so that nothing matches.
            Assert.Null(FindName("A1"));
            Assert.Null(FindName(null));
            Assert.Equal("中电科创智联（武汉）有限责任公司", FindName("00zd"));
            Assert.Equal("福建省恒旺龙新兴能源有限公司", FindName("0078ABC123"));
            Assert.Null(FindName(" 0078"));
        }

        [Fact]
        public void JumpHostIsSplitIntoUserHostAndPort()
        {
            string user, host;
            int port;
            // The form is user@host:port. Without '@' the user is empty, and without a port the
            // port is 22.
            new MesConfig { SshJumpHost = "Administrator@jumphost:2222" }.ParseSshJumpHost(out user, out host, out port);
            Assert.Equal(new object[] { "Administrator", "jumphost", 2222 }, new object[] { user, host, port });
            new MesConfig { SshJumpHost = "jump.local" }.ParseSshJumpHost(out user, out host, out port);
            Assert.Equal(new object[] { "", "jump.local", 22 }, new object[] { user, host, port });
            // A port above 65535 is not taken as a port: all of "h:99999" stays the host and the
            // port falls back to 22.
            new MesConfig { SshJumpHost = "u@h:99999" }.ParseSshJumpHost(out user, out host, out port);
            Assert.Equal(new object[] { "u", "h:99999", 22 }, new object[] { user, host, port });
        }

        [Fact]
        public void MesConfigLoadFillsMissingMembersAndSurvivesACorruptFile()
        {
            File.WriteAllText(MesConfig.ConfigFilePath, "{\"MesEnabled\":true,\"ConnectionMode\":\"Direct\",\"MesBaseUrl\":\"http://127.0.0.1:18080\"}");
            MesConfig cfg = MesConfig.Load();
            Assert.True(cfg.MesEnabled);
            Assert.False(cfg.IsSshMode);
            // ApiUrl adds the API path to a base URL that has no trailing slash here. Members
            // missing from the JSON take their defaults.
            Assert.Equal("http://127.0.0.1:18080/api/sn-binding", cfg.ApiUrl);
            Assert.Equal(MesConfig.DefaultSshJumpHost, cfg.SshJumpHost);
            Assert.Equal(MesConfig.AuthKeyless, cfg.SshAuthMode);

            // Truncated JSON makes Load fall back to every default: MES disabled and SSH mode.
            File.WriteAllText(MesConfig.ConfigFilePath, "{\"MesEnabled\":tru");
            cfg = MesConfig.Load();
            Assert.False(cfg.MesEnabled);
            Assert.True(cfg.IsSshMode);
            File.Delete(MesConfig.ConfigFilePath);
        }
    }
}
