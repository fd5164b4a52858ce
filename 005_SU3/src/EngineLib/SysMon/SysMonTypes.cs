using System;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json;
using SU3.Data;

namespace EngineLib.SysMon
{
    /// <summary>
    /// Created when the INF monitor starts, for Windows' device-change messages; the monitor itself
    /// learns of driver changes from its file watcher, so nothing is read from it.
    /// </summary>
    public class MsgWnd
    {
        public MsgWnd()
        {
        }
    }

    /// <summary>The driver INF files last seen and their write times, kept in metadata\SysInfo.db.</summary>
    public class SysInfoDB
    {
        private static readonly Lazy<SysInfoDB> _instance = new Lazy<SysInfoDB>(() => new SysInfoDB());

        public static SysInfoDB Instance { get { return _instance.Value; } }

        private readonly string _path = Path.Combine(ConfigManager.Instance.MetaDataDir, "SysInfo.db");

        public ConcurrentDictionary<string, DateTime> InfList { get; }

        private SysInfoDB()
        {
            InfList = File.Exists(_path)
                ? JsonConvert.DeserializeObject<ConcurrentDictionary<string, DateTime>>(File.ReadAllText(_path)) ?? new ConcurrentDictionary<string, DateTime>()
                : new ConcurrentDictionary<string, DateTime>();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonConvert.SerializeObject(InfList));
        }
    }
}
