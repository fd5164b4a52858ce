using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace QuavilorUpdate3.Tests.Installer
{
    /// <summary>The update servers' stand-in (stubs/UpdateServer) on a free loopback port, with a data folder of its own.</summary>
    public sealed class ServerStandIn : IDisposable
    {
        private readonly Process _process;

        public string Data { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "qu3-server-" + Guid.NewGuid().ToString("N"), "files")).Parent.FullName;

        public string Base { get; }

        public ServerStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Base = "http://127.0.0.1:" + port + "/";
            System.IO.File.WriteAllText(Path.Combine(Data, "models.txt"), "");

            _process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe") + "\" \"" + Data + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _process.StandardOutput.ReadLine();
        }

        public string File(string name, byte[] content)
        {
            string path = Path.Combine(Data, "files", name);
            System.IO.File.WriteAllBytes(path, content);
            return Base + "files/" + name;
        }

        public void Dispose()
        {
            try { _process.Kill(); } catch (InvalidOperationException) { }
        }
    }
}
