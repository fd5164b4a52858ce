/*
 * Gathers install-state statistics for the data-source items at most once per 24 hours. It stores
 * them as a JSON list in MetaDataDir and sends the entries not yet reported, together with the
 * local history file, to the server. A Timer drives Run, which first sends pending data. When a
 * day has passed and conditions allow, Run builds, saves and timestamps a new entry, then reports
 * again. The timer is disposed once a cycle is done, and Start must be called to begin another.
 * Run reads _t, _ntpTimeSpan and _engineStatus, which Start, GetTimeServerInfo and the
 * EngineStatus setter write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Platform.Network.Time;
using Serilog;
using SU3.CommonInterface;
using SU3.Data;
using SU3.Information;
using SU3.Utils;
using ConfigManager = SU3.Data.ConfigManager;

namespace SU3.Statistics
{
    public class StatisticsMgr
    {
        /// <summary>
        /// Each entry in this file carries a Reported flag. Entries are kept after sending and are
        /// pruned only by age in SaveStatistics.
        /// </summary>
        static readonly string StatFileName = "Statistics.dat";
        
        private static object _instLock = new object();
        private static StatisticsMgr _inst = null;
        /// <summary>
        /// Null whenever no cycle is active; Start creates a timer only when this is null.
        /// </summary>
        private Timer _t;
        /// <summary>
        /// Set only when an NTP query returns a value and never cleared, so one success keeps
        /// gathering possible on later runs.
        /// </summary>
        private TimeSpan? _ntpTimeSpan;
        
        /// <summary>
        /// 1000 * 60 * 30 ms = 1,800,000 ms.
        /// </summary>
        private static int TimerInterval = 1000 * 60 * 30; // 30m

        /// <summary>
        /// Written from outside through the write-only EngineStatus property; BUSY postpones
        /// gathering.
        /// </summary>
        private EngineStatus _engineStatus = EngineStatus.IDLE;

        private StatisticsMgr()
        {

        }

        /// <summary>
        /// Double-checked locking: the lock is taken only while no instance exists yet, and the
        /// second check stops two threads from both creating one.
        /// </summary>
        public static StatisticsMgr Instance {
            get {
                if (_inst == null) {
                    lock (_instLock) {
                        if (_inst == null) {
                            _inst = new StatisticsMgr();
                        }
                    }
                }
                return _inst;
            }
        }

        public EngineStatus EngineStatus {
            set => _engineStatus = value;
        }

        public void Start()
        {
            Log.Verbose("Enter StatisticsMgr::Start");

            if (_t == null) {
                // The seed is the current second, 0 to 59. Next(600, 1800) yields 600 to 1799
                // seconds.
                Random r = new Random(DateTime.Now.Second);
                int t = r.Next(600, 1800);

                // Due time and period are the same. For example, t = 900 first fires after 900,000
                // ms (15 minutes) and then repeats every 15 minutes.
                _t = new Timer(Run, null, t * 1000, t * 1000);
                Log.Debug($"Start statistics manager timer.(interval: {t})");
            }
            Log.Verbose("Leave StatisticsMgr::Start");
        }

        /// <summary>
        /// Stops further callbacks before disposing, then clears _t so Start can build a new timer.
        /// </summary>
        public void Stop()
        {
            if (_t != null) {
                _t.Change(Timeout.Infinite, Timeout.Infinite);
                _t.Dispose();
                _t = null;
            }
        }

        /// <summary>
        /// For test
        /// </summary>
        public void Test()
        {
            Run(null);
        }

        /// <summary>
        /// Timer callback; Test also calls it directly with no timer argument.
        /// </summary>
        private void Run(object param)
        {
            SU3Statistics stat = null;

            try {
                // Sends any pending entries before deciding whether to gather; a failure here is
                // only logged.
                bool ok = ReportToServer().GetAwaiter().GetResult();
                Log.Information("Statistics report result: " + ok);
            } catch (Exception ex) {
                Log.Error(ex.Message);
            }

            // 24 * 60 * 60 = 86,400 s. For example, a last gather 23 hours ago goes to the final
            // else branch, which ends the timer.
            if ((DateTime.Now.Subtract(ConfigManager.Instance.LastStatGatherTime)).TotalSeconds >= (24 * 60 * 60)) {
                GetTimeServerInfo();
                // Gathering needs three things: the engine not BUSY, no MediaInfo, and a time
                // server that answered.
                if (_engineStatus != EngineStatus.BUSY && ConfigManager.Instance.MediaInfo == null && _ntpTimeSpan.HasValue) {
                    stat = BuildStatistics().GetAwaiter().GetResult();
               
                    // A null entry means the item list could not be refreshed; the timer keeps its
                    // current schedule and retries.
                    if (stat == null) return;

                    // The gather time is stored and the config saved before reporting, so a failed
                    // send still waits a full day before the next gather.
                    SaveStatistics(stat);
                    ConfigManager.Instance.LastStatGatherTime = DateTime.Now;
                    ConfigManager.Instance.SaveConfigFile();

                    try {
                        bool ok = ReportToServer().GetAwaiter().GetResult();
                        // Only a successful report ends the cycle. A false result leaves the timer
                        // on its current schedule.
                        if (ok && _t != null) {
                            _t.Change(TimerInterval, TimerInterval);
                            _t.Dispose();
                            _t = null;
                        }
                    } catch (Exception ex) {
                        string typeName = MethodBase.GetCurrentMethod().ReflectedType.Name;
                        string methodName = MethodBase.GetCurrentMethod().Name;
                        
                        Log.Error(typeName + ">" + methodName + " : " + ex.Message);
                        Log.Verbose(ex.StackTrace);

                        if (_t != null) {
                            _t.Change(TimerInterval, TimerInterval);
                        }
                    }
                } else {
                    // Conditions not met: check again every 60 seconds.
                    _t.Change(60000, 60000);
                }
            } else {
                // Not yet due: this cycle ends, and no further run happens until Start is called
                // again.
                if (_t != null) {
                    _t.Change(TimerInterval, TimerInterval);
                    _t.Dispose();
                    _t = null;
                }
            }
        }
        
        /// <summary>
        /// Returns true only when the server replies exactly "ok" and the updated list is written
        /// back. A JSON parse failure on the history file escapes this method, and Run catches it.
        /// </summary>
        private async Task<bool> ReportToServer()
        {
            Guid g = new Guid("00000000-0000-0000-0000-000000000000");

            string statFile = Path.Combine(ConfigManager.Instance.MetaDataDir, StatFileName);
 
            List<SU3Statistics> statsToReport = new List<SU3Statistics>();
            List<SU3Statistics> stats;
            string contents;
            
            try {
                // A missing or unreadable file lands in the catch below. The catch also deletes a
                // file whose JSON can't be parsed.
                contents = File.ReadAllText(statFile);
                if (string.IsNullOrEmpty(contents)) {
                    Log.Warning("No contents in statistics file.");
                    return false;
                }
                
                // Keeps the full list in stats so reported entries can be written back unchanged
                // later.
                stats = JsonConverter<List<SU3Statistics>>.Instance.Deserialize(contents);

                foreach (SU3Statistics s in stats) {
                    if (!s.Reported) {
                        statsToReport.Add(s);
                    }
                }
                
                // contents now holds only the unreported entries. If every entry was reported,
                // this is an empty array and is still sent.
                contents = JsonConverter<List<SU3Statistics>>.Instance.Serialize(statsToReport);
            } catch (Exception ex) {
                Log.Error(ex.Message);
                try {
                    File.Delete(statFile);
                } catch (Exception ex2) {
                    Log.Warning("Cannot delete statistics data: " + ex2.Message);
                }
                return false;
            }
            
            // A missing, unreadable or blank history file is sent as an empty array.
            string history;
            try {
                history = File.ReadAllText(ConfigManager.Instance.LocalTempHistoryFile);
            } catch (Exception ex) {
                Log.Error("Read history failed: " + ex.Message);
                history = "[]";
            }

            if (string.IsNullOrWhiteSpace(history)) {
                history = "[]";
            }

            // Builds {"report":{"stat":[...],"hist":[...]}}, then zips its text.
            string reportData = Compress.Zip(
                new Newtonsoft.Json.Linq.JObject(new Newtonsoft.Json.Linq.JProperty("report", new Newtonsoft.Json.Linq.JObject(
                    new Newtonsoft.Json.Linq.JProperty("stat", Newtonsoft.Json.Linq.JArray.Parse(contents)),
                    new Newtonsoft.Json.Linq.JProperty("hist", Newtonsoft.Json.Linq.JArray.Parse(history))
                ))).ToString()
            );

            // The zipped text is encrypted with AES256, with g's bytes as the key.
            string ciphered = AES256.Encrypt(reportData, g.ToByteArray());

            try {
                string result = await ServerInterface.Instance.ReportStat(ciphered);
                if (result != "ok") {
                    return false;
                }
                
                Log.Information("Send statistics successfully.");

                // Entries are matched by GatherDT, so every unreported entry sharing a sent
                // timestamp gets marked.
                foreach (SU3Statistics stat in stats) {
                    if (!stat.Reported && statsToReport.Any(i => i.GatherDT == stat.GatherDT)) stat.Reported = true;
                }

                // Rewrites the whole list, reported entries included.
                File.WriteAllText(statFile, JsonConverter<List<SU3Statistics>>.Instance.Serialize(stats));

                Log.Information("Write statistics successfully.");
            } catch (Exception ex) {
                string typeName = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                        
                Log.Error(typeName + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
                
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null if the item list is empty and a refresh fails. Otherwise it returns one
        /// entry stamped in UTC with system details and one install flag per item.
        /// </summary>
        private async Task<SU3Statistics> BuildStatistics()
        {
            SU3Statistics newStat = new SU3Statistics();
            List<StatisticsInfo> statItems = new List<StatisticsInfo>();

            newStat.SN = SystemInformation.Instance.SerialNumber;
            newStat.GatherDT = DateTime.UtcNow;
            newStat.Version = SystemInformation.Instance.ClientVersion;
            newStat.Region = SystemInformation.Instance.Region;
            newStat.OS = SystemInformation.Instance.OS;
            newStat.Lang = SystemInformation.Instance.Language;
            newStat.BIOS = SystemInformation.Instance.BIOSVersion;

            // The item list is loaded on demand only when it is null or empty.
            if (DataSourceManager.Instance.AllItems == null || DataSourceManager.Instance.AllItems.Count == 0) {
                if (!await DataSourceManager.Instance.RefreshItemList()) return null;
            }

            // Items of type "information" are skipped, compared case-insensitively via ToLower.
            foreach (ItemInfo inf in DataSourceManager.Instance.AllItems) {
                if (inf.ItemType.ToLower() == "information") continue;

                bool install = false;

                // A known condition result takes precedence. CONDITION_ALREADY_DONE counts as
                // installed, and any other known result counts as not installed.
                if (inf.status.ConditionResult != ConditionResult.UNKNOWN) {
                    if (inf.status.ConditionResult == ConditionResult.CONDITION_ALREADY_DONE) {
                        install = true;
                    } else {
                        install = false;
                    }
                } else {
                    // Without a condition result, NOT_SUPPORTED items are left out of the report
                    // entirely.
                    if (inf.status.VerifyResult == VerifyResult.NOT_SUPPORTED) continue;

                    // A verify result not listed here leaves install false.
                    switch (inf.status.VerifyResult) {
                        case VerifyResult.NOT_INSTALLED:
                        case VerifyResult.LOWER_VERSION_INSTALLED:
                            install = false;
                            break;
                        case VerifyResult.CURRENT_VERSION_INSTALLED:
                        case VerifyResult.UPPER_VERSION_INSTALLED:
                            install = true;
                            break;
                    }
                }

                // Each item is recorded by CISCode.
                statItems.Add(
                    new StatisticsInfo() {
                        ID = inf.CISCode,
                        Install = install
                    }
                );
            }

            newStat.Items = statItems.ToArray();

            return newStat;
        }

        /// <summary>
        /// Appends one entry and drops entries older than 100 days. For example, an entry gathered
        /// 101 days ago is removed.
        /// </summary>
        private void SaveStatistics(SU3Statistics stat)
        {
            string statFile = Path.Combine(ConfigManager.Instance.MetaDataDir, StatFileName);

            try {
                // Seeds a missing file with an empty JSON array so the deserialize below has a
                // list to read.
                if (!File.Exists(statFile)) {
                    File.WriteAllText(statFile, "[]");
                }

                string contents = File.ReadAllText(statFile);

                List<SU3Statistics> stats = JsonConverter<List<SU3Statistics>>.Instance.Deserialize(contents);
                stats.RemoveAll(e => DateTime.Now.Subtract(e.GatherDT).TotalDays > 100);
                stats.Add(stat);
                
                contents = JsonConverter<List<SU3Statistics>>.Instance.Serialize(stats);

                File.WriteAllText(statFile, contents);
            } catch (Exception ex) {
                // Any failure discards the whole file, including entries not yet reported.
                string typeName = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                        
                Log.Error(typeName + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);

                try {
                    // let's delete it because there might be no data in file
                    File.Delete(statFile);
                } catch (Exception ex2) {
                    Log.Warning("Cannot delete statistics file: " + ex2.Message);
                }
            }
        }

        /// <summary>
        /// Tries the servers in order and stops at the first that returns a value. A server that
        /// throws is logged and skipped. If none answers, _ntpTimeSpan keeps its previous value.
        /// </summary>
        private void GetTimeServerInfo()
        {
            string[] servers = {
                "time.windows.com",
                "time.nist.gov",
                "time-nw.nist.gov",
                "time-a.nist.gov",
                "time-b.nist.gov",
                "ntp.kornet.net"
            };

            foreach (string s in servers) {
                NtpNetworkTimeClient client = new NtpNetworkTimeClient(s);
                try {
                    client.DoRun();
                    // A run without an exception can still yield no value; the loop then moves on
                    // to the next server.
                    if (client.Value != null) {
                        this._ntpTimeSpan = client.Value;
                        break;
                    }    
                } catch (Exception ex) {
                    System.Text.StringBuilder builder = new System.Text.StringBuilder();
                    builder.Append("NTP Exception(Server: " + s + "\n)");
                    builder.Append($"\t{ex.Message}");
                    Log.Warning(builder.ToString());
                    Log.Verbose(ex.StackTrace);
                }
            }
        }
    }
}
