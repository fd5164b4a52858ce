using System.Threading.Tasks;
using Serilog;
using SU3.Data;
using SU3.Statistics;

namespace SU3.SysMon
{
    /// <summary>
    /// Owns the engine's monitors (update server, driver INF files, network, statistics): starts
    /// and stops them, and refreshes the item list when one of them reports a change.
    /// </summary>
    public class SysMonMgr
    {
        private static readonly SysMonMgr _instance = new SysMonMgr();

        public static SysMonMgr Instance { get { return _instance; } }

        private readonly ORCASvrMon _orcaSvrMon = new ORCASvrMon();
        private readonly SysInfMon _sysInfMon = new SysInfMon();
        private readonly NetworkStatusMon _networkStatusMon = new NetworkStatusMon();

        private SysMonMgr()
        {
            _orcaSvrMon.NeedToUpdate += RefreshAll;
            _sysInfMon.NeedToUpdate += RefreshAll;
        }

        public async Task Start()
        {
            await _networkStatusMon.Start();
            _orcaSvrMon.Start();
            _sysInfMon.Start();
            StatisticsMgr.Instance.Start();
        }

        public void Stop()
        {
            _orcaSvrMon.Stop();
            _sysInfMon.Stop();
            StatisticsMgr.Instance.Stop();
        }

        public EngineStatus EngineStatus
        {
            set { StatisticsMgr.Instance.EngineStatus = value; }
        }

        public void StopWatchConfig()
        {
            _orcaSvrMon.StopWatchConfig();
        }

        public void ResumeWatchConfig()
        {
            _orcaSvrMon.ResumeWatchConfig();
        }

        /// <summary>Refreshes the items' states in the background.</summary>
        public void RefreshAll()
        {
            Task.Run(async () =>
            {
                if (!await DataSourceManager.Instance.RefreshItemStatus())
                    Log.Warning("SysMonMgr: refreshing the item list failed.");
            });
        }
    }
}
