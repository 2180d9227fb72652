/*
 * Starts standin.exe under mono with the given arguments and blocks until its first output line
 * has been read into Ready. MesServer wraps this to run the MES side on a free loopback port with
 * its own bindings file, which it writes just before the start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace dornevel.Tests
{
    /// <summary>Runs stubs/standin.exe (the MES server or the serial unit) for one test class.</summary>
    public class StandInProcess : IDisposable
    {
        readonly Process process;

        public StandInProcess(string args)
        {
            // The exe path is quoted so that a FormDriver.Dir containing spaces stays a single
            // argument.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(FormDriver.Dir, "standin.exe") + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            process = Process.Start(psi);
            // 第一行输出表示已就绪
            Ready = process.StandardOutput.ReadLine();
        }

        public string Ready { get; private set; }

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port, which is read back and released
            // at once.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
        }
    }

    /// <summary>The MES stand-in on 127.0.0.1 with a bindings file of its own.</summary>
    public class MesServer : IDisposable
    {
        /// <summary>
        /// This field is set before the constructor body runs, so the port is already known when
        /// the start arguments are built.
        /// </summary>
        public readonly int Port = StandInProcess.FreePort();
        readonly StandInProcess process;

        public MesServer()
        {
            string bindings = Path.Combine(FormDriver.Dir, "mes_bindings.txt");
            // Each line maps a whole-unit SN to cells joined by ';': DEV001 has two, DEV003 three
            // and DEV005 five, and MesTests relies on each of these counts.
            File.WriteAllText(bindings, "# 整机SN 电芯SN\nDEV001 CELLM01;CELLM02\nDEV003 B01;B02;B03\nDEV005 A1;A2;A3;A4;A5\n");
            process = new StandInProcess("mes " + Port + " \"" + bindings + "\"");
        }

        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }

        public void Dispose()
        {
            process.Dispose();
        }
    }
}
