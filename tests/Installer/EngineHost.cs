using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MediaInstaller.Engine.Scenario;
using SU3;
using SU3.Data;
using SU3.IPCWork;

namespace QuavilorUpdate3.Tests.Installer
{
    /// <summary>
    /// A staged medium as the launcher leaves it (the installer's assemblies, an IMGPKG XML and the
    /// media config), with the engine started in an AppDomain of its own, as App starts it there,
    /// so that each test gets a fresh engine. Messages go in on EngineQueue and come back on
    /// ClientQueue, as between the view model and the engine.
    /// </summary>
    public sealed class StagedEngine : IDisposable
    {
        private AppDomain _domain;
        private readonly string _server;
        private readonly string _programData;
        private readonly string _savedProgramData;

        public string Stage { get; }

        internal EngineHost Host { get; private set; }

        /// <summary>An item the staged medium installs with PKG/install.sh, which marks it done; it verifies by that mark.</summary>
        public static string Installable(string cis, string para2 = "", int seconds = 0, string installFile = "/bin/sh")
        {
            return Engine.EngineRuleTests.Item(cis, "<ProcCondition/>", checkType: "FileExist", root: "{STAGE}/PKG/" + cis + ".done")
                .Replace(@"<InstallPath>PKG\</InstallPath>", "<InstallPath>{STAGE}/PKG</InstallPath>")
                .Replace("<InstallFile>setup.sh</InstallFile>", "<InstallFile>" + installFile + "</InstallFile>")
                .Replace("<InstallPara1/><InstallPara2/>", "<InstallPara1>install.sh " + cis + " " + seconds + "</InstallPara1><InstallPara2>" + para2 + "</InstallPara2>");
        }

        public StagedEngine(string items, string config = "{\"CheckEULA\":\"Y\",\"Tutorial\":\"20261213T120000\",\"SerialNumber\":\"SN-TEST\"}", string server = null)
        {
            _server = server;
            string root = Path.Combine(Path.GetTempPath(), "qu3-" + Guid.NewGuid().ToString("N"));
            Stage = Directory.CreateDirectory(Path.Combine(root, "stage")).FullName;
            _programData = Directory.CreateDirectory(Path.Combine(root, "programdata")).FullName;
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".exe.config")))
            {
                File.Copy(file, Path.Combine(Stage, Path.GetFileName(file)));
            }
            string language = Directory.CreateDirectory(Path.Combine(Stage, "Language")).FullName;
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language")))
            {
                File.Copy(file, Path.Combine(language, Path.GetFileName(file)));
            }
            Directory.CreateDirectory(Path.Combine(Stage, "PKG"));
            File.WriteAllText(Path.Combine(Stage, "PKG", "install.sh"), "sleep \"${2:-0}\"\ntouch \"$1.done\"\n");
            File.WriteAllText(Path.Combine(Stage, "IMGPKG_TEST.XML"),
                "<MaxList><Head><Region>DNC</Region><OS>DNC</OS><Language>DNC</Language></Head>" + items.Replace("{STAGE}", Stage) + "</MaxList>");
            string configDir = Directory.CreateDirectory(Path.Combine(_programData, "Quavilor", "QuavilorUpdate3", "config")).FullName;
            if (config != null)
            {
                File.WriteAllText(Path.Combine(configDir, "SU3Media.cfg"), config);
            }

            _savedProgramData = Environment.GetEnvironmentVariable("PROGRAMDATA");
            Environment.SetEnvironmentVariable("PROGRAMDATA", _programData);
            StartDomain();
        }

        private void StartDomain()
        {
            var setup = new AppDomainSetup { ApplicationBase = Stage };
            if (_server != null)
            {
                // The installer's .config, pointed at the server stand-in.
                setup.ConfigurationFile = Path.Combine(Stage, "MediaInstaller.exe.config");
                File.WriteAllText(setup.ConfigurationFile, "<configuration><appSettings><add key=\"UpdateServiceAddress\" value=\"" + _server + "\"/>"
                    + "<add key=\"ImageServiceAddress\" value=\"" + _server + "\"/></appSettings><system.serviceModel><bindings><basicHttpBinding>"
                    + "<binding name=\"DownloadCenterSoap\"/></basicHttpBinding></bindings><client><endpoint address=\"" + _server + "DownloadCenter.asmx\" "
                    + "binding=\"basicHttpBinding\" bindingConfiguration=\"DownloadCenterSoap\" contract=\"DownloadCenter.DownloadCenterSoap\" name=\"DownloadCenterSoap\"/>"
                    + "</client></system.serviceModel></configuration>");
            }
            _domain = AppDomain.CreateDomain("engine-" + Guid.NewGuid().ToString("N"), null, setup);
            Host = (EngineHost)_domain.CreateInstanceAndUnwrap(typeof(EngineHost).Assembly.FullName, typeof(EngineHost).FullName);
            Host.Start(Stage);
        }

        /// <summary>The installer started again on the same medium, as after a restart.</summary>
        public void Restart()
        {
            Unload();
            StartDomain();
        }

        /// <summary>
        /// Mono can wait for good on a domain whose pool threads are parked, so the unload gets a
        /// few seconds and is then left to finish in the background.
        /// </summary>
        private void Unload()
        {
            AppDomain domain = _domain;
            var unload = new Thread(() =>
            {
                try
                {
                    AppDomain.Unload(domain);
                }
                catch (CannotUnloadAppDomainException)
                {
                }
            }) { IsBackground = true };
            unload.Start();
            unload.Join(5000);
        }

        public string MetadataFile(string name)
        {
            return Path.Combine(Stage, "metadata", name);
        }

        public string ConfigFile
        {
            get { return Path.Combine(_programData, "Quavilor", "QuavilorUpdate3", "config", "SU3Media.cfg"); }
        }

        public void Send(IPCMessage id, string content = null, IPCStatus status = IPCStatus.Ready)
        {
            Host.Send((int)id, content, (int)status);
        }

        /// <summary>The next reply with this id (and status, when given): its content and status.</summary>
        public (string Content, IPCStatus Status) Receive(IPCMessage id, IPCStatus? status = null, int timeoutMs = 30000)
        {
            string[] reply = Host.Receive((int)id, status.HasValue ? (int)status.Value : -1, timeoutMs);
            if (reply == null)
                throw new TimeoutException("No " + id + " reply" + (status.HasValue ? " with status " + status : "") + " came from the engine.");
            return (reply[0], (IPCStatus)int.Parse(reply[1]));
        }

        public void Dispose()
        {
            // The domain is left as it is: its engine threads are pool threads, which end with
            // the test run, and an unload can stall under Mono.
            Environment.SetEnvironmentVariable("PROGRAMDATA", _savedProgramData);
        }
    }

    /// <summary>Runs inside the staged engine's AppDomain.</summary>
    internal class EngineHost : MarshalByRefObject
    {
        private readonly List<Message> _received = new List<Message>();

        public void Start(string stage)
        {
            // What App does before it starts the engine.
            ConfigManager.Instance.UseMediaDir(stage);
            ConfigManager.Instance.MediaMode = true;
            EngineScenario.Instance.StartAsync();
        }

        public string LoadLanguage(string language, string key)
        {
            CommonInterface.LocalizedStringManager.Instance.LoadMultilingualResource(language);
            return CommonInterface.LocalizedStringManager.Instance.GetString(key);
        }

        public void SetLowBattery()
        {
            SU3.Information.SystemInformation.ReadPowerStatus = () => Tuple.Create(SU3.Information.ACLineStatus.Offline, SU3.Information.BatteryFlag.Low);
        }

        public void Send(int id, string content, int status)
        {
            LocalIpcMessageQueue<Message>.EngineQueue.Enqueue(new Message { id = (IPCMessage)id, content = content, status = (IPCStatus)status });
        }

        public string[] Receive(int id, int status, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                Message message;
                while ((message = LocalIpcMessageQueue<Message>.ClientQueue.Dequeue()) != null)
                {
                    // The engine replies on the request's own object, so the reply is copied as
                    // it is now.
                    _received.Add(new Message { id = message.id, content = message.content, status = message.status });
                }

                Message found = _received.FirstOrDefault(m => (int)m.id == id && (status < 0 || (int)m.status == status));
                if (found != null)
                {
                    _received.Remove(found);
                    return new[] { found.content, ((int)found.status).ToString() };
                }

                Thread.Sleep(20);
            }

            return null;
        }

        /// <summary>The ids of the next replies, in the order the client takes them.</summary>
        public int[] TakeIds(int count, int timeoutMs)
        {
            var ids = new List<int>();
            var watch = Stopwatch.StartNew();
            while (ids.Count < count && watch.ElapsedMilliseconds < timeoutMs)
            {
                Message message = LocalIpcMessageQueue<Message>.ClientQueue.Dequeue();
                if (message != null)
                    ids.Add((int)message.id);
                else
                    Thread.Sleep(20);
            }

            return ids.ToArray();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
