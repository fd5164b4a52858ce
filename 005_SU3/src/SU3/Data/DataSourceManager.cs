/*
 * Keeps an in-memory catalogue of update items gathered from several data sources, derives install
 * and display lists from it, and saves all of it as JSON files in the metadata directory. Init
 * reloads the saved catalogue and overlays saved install progress. getDataSource and the two
 * Refresh methods choose a cached or server revision for each source, then parse, filter, verify
 * and condition-check the items; makeInstallItemList rebuilds the install, driver and app lists,
 * and SaveItemDB writes them back. All state lives in one process-wide instance whose lists these
 * calls replace or change in place, and a single lock object guards both instance creation and
 * file access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Serilog;
using Newtonsoft.Json.Linq;
using CommonInterface;
using SU3.CommonInterface;
using SU3.Utils;
using SU3.Information;
using SU3.Install;
using SU3.Managers;
using SU3.Utils.Handlers;
using SU3.SysMon;
using System.Reflection;

namespace SU3.Data
{
    /// <summary>
    /// Process-wide singleton reached through Instance; the private constructor does nothing, so
    /// every list starts as the empty list created by its field initializer.
    /// </summary>
    public class DataSourceManager
    {
        private static DataSourceManager _instance = null;
        /// <summary>
        /// Shared by the Instance getter and by every file read and write in LoadItemDB and
        /// SaveItemDB, so creating the instance and touching the DB files are serialized on one
        /// monitor.
        /// </summary>
        private static object _sync = new object();
        
        /// <summary>
        /// Backing flags for the status properties below. Three of those setters raise
        /// StatusChanged; NeedReboot's setter does not.
        /// </summary>
        private bool _needResume = false;
        private bool _initialized = false;
        private bool _systemError = false;
        private bool _needReboot = false;

        /// <summary>
        /// Lazily filled revision map per data source, read through the modelRev property. Once
        /// set, it is reused for the rest of the process unless the setter replaces it.
        /// </summary>
        private Dictionary<DataSourceType, string> _modelRev = null;

        /// <summary>
        /// Set true by Init when unfinished jobs are found after a boot. While true,
        /// RefreshItemStatus returns early without touching data.
        /// </summary>
        public bool NeedResume
        {
            get
            {
                return _needResume;
            }
            set
            {
                _needResume = value;
                StatusChanged?.Invoke();
            }
        }
        /// <summary>
        /// Set by Init when jobs remain but no newer boot was detected. Changing it raises no
        /// StatusChanged event.
        /// </summary>
        public bool NeedReboot
        {
            get
            {
                return _needReboot;
            }
            set
            {
                _needReboot = value;
            }
        }
        /// <summary>
        /// Serves as a busy flag: it is false while Init or RefreshItemStatus runs, and
        /// RefreshItemStatus refuses to start while it is false. Only this class can set it.
        /// </summary>
        public bool Initialized
        {
            get
            {
                return _initialized;
            }
            private set
            {
                _initialized = value;
                StatusChanged?.Invoke();
            }
        }
        /// <summary>
        /// Reset at the start of getDataSource and set when no usable model information or no HDM
        /// item is found; observers are notified on each change.
        /// </summary>
        public bool SystemError
        {
            get
            {
                return _systemError;
            }
            private set
            {
                _systemError = value;
                StatusChanged?.Invoke();
            }
        }
        /// <summary>
        /// Raised after every assignment to NeedResume, Initialized or SystemError, even when the
        /// value does not change.
        /// </summary>
        public event Action StatusChanged;

        /// <summary>
        /// Master catalogue of parsed items from every data source. The display and install lists
        /// are rebuilt from it, and getDataSource replaces it with a filtered copy.
        /// </summary>
        List<ItemInfo> itemInfoList = new List<ItemInfo>();
        /// <summary>
        /// Returns the live list rather than a copy, so callers see later in-place changes; an
        /// empty list stands in for null.
        /// </summary>
        public List<ItemInfo> AllItems
        {
            get
            {
                if (itemInfoList == null)
                {
                    return new List<ItemInfo>();
                }
                else
                {
                    return itemInfoList;
                }
            }
        }
        /// <summary>
        /// One install entry per catalogue item, keyed by Guid, rebuilt by makeInstallItemList and
        /// overlaid with saved progress by loadInstallItemList.
        /// </summary>
        List<InstallItem> installItemList = new List<InstallItem>();
        /// <summary>
        /// Same rule as AllItems: the live list, or a fresh empty list if the field is null.
        /// </summary>
        public List<InstallItem> InstalledItems 
        {
            get 
            {
                if (installItemList == null)
                {
                    return new List<InstallItem>();
                }
                else
                {
                    return installItemList;
                }
            }
        }

        /// <summary>
        /// Per-category display lists built by AddOrUpdateDisplayItem. SaveItemDB derives its
        /// install and update counts from them.
        /// </summary>
        List<DriverDisplayName> driverItemList = new List<DriverDisplayName>();
        List<AppDisplayName> appItemList = new List<AppDisplayName>();
        /// <summary>
        /// Loaded from the policy DB file or from the POLICY data source. NoDisplay entries hide
        /// display items and NoExport entries clear the Export flag in item details.
        /// </summary>
        List<PolicyInfo> policyInfoList = new List<PolicyInfo>();

        /// <summary>
        /// Remembers the serial number, OS and test-mode flag seen at the last save.
        /// getModelXMLInfo compares these to detect a change of machine or OS.
        /// </summary>
        ConfigInfoDB configInfo = new ConfigInfoDB();

        WinStoreServiceHandler storeHandler = new WinStoreServiceHandler();

        /// <summary>
        /// The lock covers only creation, and the field is read after the lock is released; every
        /// call still takes the lock.
        /// </summary>
        public static DataSourceManager Instance
        {
            get
            {
                lock (_sync)
                {
                    if (_instance == null)
                    {
                        _instance = new DataSourceManager();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// File names under ConfigManager's metadata directory. LoadItemDB reads three of them;
        /// SaveItemDB writes all four.
        /// </summary>
        private readonly string ItemInfoDBFileName = "ItemInfo.db";
        private readonly string InstallCountFileName = "InstallCount.db";
        private readonly string PolicyInfoDBFileName = "PolicyInfo.db";
        private readonly string ConfigInfoDBFileName = "ConfigInfo.db";
        /// <summary>
        /// A per-instance jitter of 0 to 179 minutes, from the ticks-seeded Next() modulo 180. With
        /// it, the refresh threshold of 1440 + randomMinutes falls between 24 hours and 26 hours 59
        /// minutes; a value of 37, for example, means a refresh is due once 1477 minutes have
        /// passed.
        /// </summary>
        private readonly int randomMinutes = new Random((int)DateTime.Now.Ticks).Next() % 180;
        public Dictionary<DataSourceType, string> modelRev
        {
            get
            {
                // Lazy fill that chooses where revisions come from; it runs only while the field
                // is null.
                if (_modelRev == null)
                {
                    // Test mode ("y" or "Y") always asks the server, whatever the age of the last
                    // update.
                    if (!string.IsNullOrEmpty(ConfigManager.Instance.TestMode) && ConfigManager.Instance.TestMode.ToUpper() == "Y")
                    {
                        _modelRev = ServerInterface.Instance.getModelRev();
                    }
                    else
                    {
                        // The cached revisions are trusted only for 1440 + randomMinutes minutes
                        // after LastUpdateDT; past that, the server is asked again.
                        if (DateTime.Now.Subtract(ConfigManager.Instance.LastUpdateDT).TotalMinutes >= 1440 + randomMinutes)
                        {
                            _modelRev = ServerInterface.Instance.getModelRev();
                        }
                        else
                        {
                            // Revisions saved in the configuration are used as they are, unless
                            // the HDM entry is empty, in which case the whole map is fetched from
                            // the server.
                            _modelRev = ConfigManager.Instance.GetSU3Rev();
                            if(string.IsNullOrEmpty(_modelRev[DataSourceType.HDM]))
                            {
                                _modelRev = ServerInterface.Instance.getModelRev();
                            }
                        }
                    }
                }

                return _modelRev;
            }
            set
            {
                _modelRev = value;
            }
        }
        /// <summary>
        /// Private contructor
        /// </summary>
        private DataSourceManager()
        {

        }

        /// <summary>
        /// Initial Data Source
        /// </summary>
        /// <returns>Success/Fail</returns>
        public async Task<bool> Init()
        {
            // Start-up sequence: load the saved DB files, rebuild the lists, restore saved
            // progress, then decide between resume and reboot. Initialized is false throughout and
            // is set true again on every exit path, including the failure return.
            Log.Verbose("Enter DataSourceManager::Init");
            Log.Debug("Start DataSourceManager");

            Initialized = false;

            try
            {
                // A failed load (an exception inside LoadItemDB) ends Init with false, with
                // Initialized already true so the refresh methods can run. A missing item DB is
                // not a failure.
                if (!LoadItemDB())
                {
                    Initialized = true;
                    Log.Debug("DataSourceManager: Continue remaining jobs");
                    return false;
                }
                // makeInstallItemList must run before loadInstallItemList, because the latter only
                // updates install entries that already exist for a matching Guid.
                NeedResume = false;
                makeInstallItemList();
                loadInstallItemList();

                // Rebooted is read once here because its getter saves the new boot time. A second
                // read in the same session would report false.
                if (HasRemainJob)
                {
                    Log.Debug("DataSourceManager: Continue remaining jobs");
                    // After a reboot, remaining jobs are flagged for resume and the system monitor
                    // is refreshed. Without a reboot, NeedReboot tells callers a restart is still
                    // required.
                    if (Rebooted)
                    {
                        NeedResume = true;
                        SysMonMgr.Instance.RefreshAll();
                    }
                    else
                    {
                        NeedReboot = true;
                    }
                }
                else
                {
                    Log.Debug("DataSourceManager: No remaining jobs");
                }
            }
            catch (Exception ex)
            {
                Log.Error("DataSourceManager: Exception : " + ex.Message);
                Log.Verbose("DataSourceManager: Exception : " + ex.StackTrace);
            }

            // Reached after success and also after a caught exception, so Init returns true even
            // when a step past LoadItemDB threw.
            Initialized = true; 
            Log.Verbose("Leave DataSourceManager::Init");
            return true;
        }

        /// <summary>
        /// Have remain job?
        /// </summary>
        public bool HasRemainJob
        {
            get
            {
                // True when the install status store reports at least one remaining job.
                return InstallStatusDB.Instance.CountRemainJobs() > 0;             
            }
        }

        /// <summary>
        /// Rebooted?
        /// </summary>
        /// <returns>Rebooted/NotRebooted</returns>
        public bool Rebooted
        {
            get
            {
                DateTime lastBootupTime = ConfigManager.Instance.LastBootUpTime;
                // The boot time is estimated as now minus Environment.TickCount milliseconds, read
                // unsigned: the 32-bit count goes negative after about 24.9 days of uptime and
                // wraps to 0 after about 49.7 days, so the estimate is only meaningful within that.
                DateTime currentBootupTime = DateTime.Now.AddMilliseconds(-(long)(uint)Environment.TickCount);
                // The getter has a side effect: when a newer boot is detected, it saves that boot
                // time. A second read in the same session therefore returns false, so callers
                // should read it only once per decision. The estimate moves by some milliseconds
                // between reads, so only a boot more than a second later counts.
                if (DateTime.Compare(currentBootupTime, lastBootupTime.AddSeconds(1)) > 0)
                {
                    // Persisting here is what makes later reads in this session compare against
                    // the new boot time.
                    ConfigManager.Instance.LastBootUpTime = currentBootupTime;
                    ConfigManager.Instance.SaveConfigFile();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
 
        /// <summary>
        /// Returns the version tuple of the installed package, looked up by a fixed package name,
        /// when its first element is a higher version string than the running entry assembly.
        /// Otherwise it returns null, including when the two versions are equal.
        /// </summary>
        public Tuple<string,string> NeedToEngineUpdate
        {
            get
            {
                // Comes from the entry assembly's version, so its value depends on which
                // executable hosts this class.
                string cliVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                Tuple<string, string> sUVersion = SU3CondEnvUtil.GetUWAVersionByName("QuavilorUpdate");
                if (SU3Comparer.CompareStringVersion(cliVersion, sUVersion.Item1) < 0)
                {
                    return sUVersion;
                }
                return null;
            }
        }

        /// <summary>
        /// Has install list?
        /// </summary>
        /// <returns>Empty/NotEmpty</returns>
        public bool HasInstallItem
        {
            get
            {
                if (itemInfoList == null)
                {
                    return false;
                }
                else
                {
                    // True when at least one catalogue item came from the HDM source, whatever its
                    // status. The refresh methods treat false as a system error.
                    return itemInfoList.Any(i => i.DataSourceType == DataSourceType.HDM);
                }
            }
        }

        /// <summary>
        /// Has update list?
        /// </summary>
        /// <returns>Empty/NotEmpty</returns>
        public bool HasUpdateItem
        {
            get
            {
                if (installItemList == null)
                {
                    return false;
                }
                else if (itemInfoList == null)
                {
                    return false;
                }
                else
                {
                    // Counts only available driver install entries whose Guid also belongs to a
                    // PATCH catalogue item. Each match is logged before true is returned.
                    List<InstallItem> list = installItemList.FindAll(i => 
                        i.CR == ConditionResult.CONDITION_AVAILABLE &&
                        i.Category == SWCate.Driver &&
                        itemInfoList.Any(j => j.DataSourceType == DataSourceType.PATCH && i.Guid == j.Guid)
                    );
                    if (list.Count > 0)
                    {
                        Log.Information("HasUpdateItem => ");
                        list.ForEach(item => { Log.Information(item.CISCode + "." + item.Title + ", ConditionResult : " + item.CR.ToString()); });
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// Has install list?
        /// </summary>
        /// <returns>Empty/NotEmpty</returns>
        public bool HasREQItemToInstall
        {
            get
            {
                if (installItemList == null)
                {
                    return false;
                }
                else
                {
                    // Drivers whose ModelRev is not "BIOS", with no condition result (UNKNOWN),
                    // and either not installed or installed at a lower version. For example, a
                    // driver entry with CR UNKNOWN and VR LOWER_VERSION_INSTALLED counts.
                    List<InstallItem> list = installItemList.FindAll(i => i.Category == SWCate.Driver && i.ModelRev != "BIOS" && i.CR == ConditionResult.UNKNOWN && (i.VR == VerifyResult.NOT_INSTALLED || i.VR == VerifyResult.LOWER_VERSION_INSTALLED));
                    if (list.Count > 0)
                    {
                        Log.Information("HasREQItemToInstall => ");
                        list.ForEach(item => { Log.Information(item.CISCode + "." + item.Title + ", VerifyResult : " + item.VR.ToString()); });
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Has auto update?
        /// </summary>
        /// <returns>Empty/NotEmpty</returns>
        public bool HasAutoUpdate
        {
            get
            {
                if (installItemList == null)
                {
                    return false;
                }
                else
                {
                    // Any install entry that is condition-available and flagged for automatic
                    // installation (copied from ItemInfo.AutoInstall by makeInstallItem).
                    return installItemList.Any(i => i.CR == ConditionResult.CONDITION_AVAILABLE && i.AutoUpdate == true);
                }
            }
        }

        /// <summary>
        /// Need to notify?
        /// </summary>
        public bool NeedToNotify
        {
            get
            {
                DateTime lastNotificationDT = ConfigManager.Instance.LastNotifyDT;
                // An empty Notification setting counts as enabled. When enabled, notifying is due
                // once seven days have passed since LastNotifyDT; if the last notice was six days
                // ago, this returns false.
                if (string.IsNullOrEmpty(ConfigManager.Instance.Notification) || ConfigManager.Instance.Notification.ToUpper() == "Y")
                {
                    if (lastNotificationDT.AddDays(7) > DateTime.Now)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else 
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Need to auto update?
        /// </summary>
        public bool NeedToAutoUpdate
        {
            get
            {
                DateTime lastAutoUpdateDT = ConfigManager.Instance.LastAutoUpdateDT;
                // At most one automatic update every 24 hours; this check comes before the network
                // check, so no network query is made within that window.
                if ((DateTime.Now - lastAutoUpdateDT).TotalHours < 24)
                {
                    return false;
                }
                // Automatic update also requires the network check to return Allow, and the
                // AutoUpdate setting to be empty or "Y" in any case.
                if(ServerInterface.Instance.CheckIsMobileNetwork == AllowMobileNetwork.Allow)
                {
                    if (string.IsNullOrEmpty(ConfigManager.Instance.AutoUpdate) || ConfigManager.Instance.AutoUpdate.ToUpper() == "Y")
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the catalogue from every data source that getModelXMLInfo returns and reports
        /// whether that worked. The async signature is kept, but the body runs synchronously.
        /// </summary>
        public async Task<bool> getDataSource()
        {
            Log.Verbose("Enter DataSourceManager::getDataSource");
            // Cleared first, so a previous failure does not linger after a successful pass.
            SystemError = false;

            try
            {
                // A null result (no model revisions online) and an empty list are handled the same
                // way: both set SystemError and return false, with a network-specific warning when
                // offline outside media mode.
                List<DataSourceInformation> xmlList = getModelXMLInfo();
                if (xmlList == null || xmlList.Count == 0)
                {
                    if(!ConfigManager.Instance.MediaMode && !ServerInterface.Instance.NetworkConnected)
                    {
                        SystemError = true;
                        Log.Warning("Cannot connect network");
                        Log.Verbose("Leave DataSourceManager::getDataSource");
                        return false;
                    }

                    Log.Warning("Cannot gather model xml information.(There is no information for this model.)");
                    SystemError = true;
                    Log.Verbose("Leave DataSourceManager::getDataSource");
                    return false;
                }
                else
                {
                    // The HDM source must be present and carry a revision. If it is absent, Find
                    // returns null and the property access throws, which the catch below turns
                    // into a false result.
                    if (string.IsNullOrEmpty(xmlList.Find(i => i.dataSourceType == DataSourceType.HDM).dataSourceRev))
                    {
                        Log.Warning("Cannot gather model xml information.(There is no information for this model.)");
                        Log.Verbose("Leave DataSourceManager::getDataSource");
                        SystemError = true;
                        return false;
                    }
                }

                foreach (DataSourceInformation dataSource in xmlList)
                {
                    Log.Debug("Get ItemInfo of {0}", dataSource.dataSourceType.ToString());
                    
                    // POLICY sources replace the policy list wholesale and produce no catalogue
                    // items.
                    if (dataSource.dataSourceType == DataSourceType.POLICY)
                    {
                        policyInfoList = XMLManager.Instance.GetPolicyInfo(dataSource);
                        // Only freshly fetched data is written to the per-revision JSON path.
                        // Cached sources were read from that path and are not rewritten.
                        if(!dataSource.cachedData)
                        {
                            XMLManager.Instance.WriteToJson<PolicyInfo>(policyInfoList, ConfigManager.Instance.MetaDataPath(dataSource.dataSourceRev));
                        }
                    }
                    else
                    {
                        // Each non-policy source is parsed into its own temporary list, which is
                        // then filtered, merged into the catalogue, and checked.
                        List<ItemInfo> tmpItemInfoList = XMLManager.Instance.getItemInfo(dataSource, true);

                        // For PATCH sources, the list is passed to the server interface's BIOS
                        // update lookup before filtering.
                        if (dataSource.dataSourceType == DataSourceType.PATCH)
                        {
                            ServerInterface.Instance.GetBIOSUpdateInfo(tmpItemInfoList);
                        }

                        // The filters mutate the temporary list in place, in a fixed order:
                        // duplicates first, then device match, then item type.
                        Log.Debug("Filtering duplicated items.");
                        Filtering.Instance.filteringDuplicateItem(tmpItemInfoList);

                        Log.Debug("Filtering by device informations.");
                        Filtering.Instance.filteringByDevice(tmpItemInfoList);

                        Log.Debug("Filtering by item type.");
                        Filtering.Instance.filteringByItemType(tmpItemInfoList);

                        foreach (ItemInfo item in tmpItemInfoList)
                        {
                            AddOrUpdateItemInfo(item);
                        }

                        // Only items whose size is still 0 are sent to checkFileSize, and only
                        // outside media mode.
                        if (!ConfigManager.Instance.MediaMode)
                        {
                            checkFileSize(tmpItemInfoList.FindAll(i => i.InstallFileSize == 0));
                        }

                        // Verification runs before the condition check. The items are the same
                        // objects that were just merged into the catalogue, so both checks update
                        // the catalogue entries too.
                        checkVerifyResult(tmpItemInfoList);
                        checkCondition(tmpItemInfoList);

                        if (!dataSource.cachedData)
                        {
                            XMLManager.Instance.WriteToJson<ItemInfo>(tmpItemInfoList, ConfigManager.Instance.MetaDataPath(dataSource.dataSourceRev));
                        }
                    }
                }

                // The assembly's directory name counts as a valid ModelRev, matching the revision
                // that media mode gives its sources.
                DirectoryInfo di = new DirectoryInfo(GetAssemblyDirectory());
                // Drops catalogue items that belong to no current revision or fixed tag, such as
                // items left from older DB contents. For example, an item with ModelRev "R1" is
                // removed once the HDM, AddSW and Patch revisions are all something else.
                itemInfoList = itemInfoList.FindAll(i => (i.ModelRev == ConfigManager.Instance.HDMRev ||
                                                            i.ModelRev == ConfigManager.Instance.AddSWRev ||
                                                            i.ModelRev == ConfigManager.Instance.PatchRev ||
                                                            i.ModelRev == "MediaInstaller" ||
                                                            i.ModelRev == "BIOS" ||
                                                            i.ModelRev == "UWA" ||
                                                            i.ModelRev == di.Name));
                
                Log.Verbose("Enter DataSourceManager::getDataSource");
                return true;

            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Warning(className + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Restores the catalogue, the policy list and the config info from the JSON DB files. It
        /// returns false only when reading or deserializing throws.
        /// </summary>
        private bool LoadItemDB()
        {
            bool result = true;
            string realData = "";

            try
            {
                // With no item DB, the catalogue starts empty and true is returned at once, so the
                // policy and config files are not read either.
                if (!File.Exists(Path.Combine(ConfigManager.Instance.MetaDataDir, ItemInfoDBFileName)))
                {
                    itemInfoList = new List<ItemInfo>();
                    Log.Warning("Item information DB does not exists.");
                    return true;
                }

                // Reads are done under the shared lock so they do not overlap SaveItemDB's writes.
                lock (_sync)
                {
                    using (StreamReader outputFile = new StreamReader(Path.Combine(ConfigManager.Instance.MetaDataDir, ItemInfoDBFileName)))
                    {
                        realData = outputFile.ReadToEnd();
                        outputFile.Close();
                    }
                }

                ItemInfoDB itemDB = JsonConverter<ItemInfoDB>.Instance.Deserialize(realData);

                if (itemInfoList == null)
                {
                    itemInfoList = new List<ItemInfo>();
                }

                // Saved items are merged one by one through AddOrUpdateItemInfo, which also
                // re-localizes their titles and descriptions for the current language.
                foreach (ItemInfo item in itemDB.Data)
                {
                    AddOrUpdateItemInfo(item);
                }

                if (File.Exists(Path.Combine(ConfigManager.Instance.MetaDataDir, PolicyInfoDBFileName)))
                {
                    lock (_sync)
                    {
                        using (StreamReader outputFile = new StreamReader(Path.Combine(ConfigManager.Instance.MetaDataDir, PolicyInfoDBFileName)))
                        {
                            realData = outputFile.ReadToEnd();
                            outputFile.Close();
                        }
                    }

                    PolicyInfoDB policyInfoDB = JsonConverter<PolicyInfoDB>.Instance.Deserialize(realData);
                    if (policyInfoList == null)
                    {
                        policyInfoList = new List<PolicyInfo>();
                    }
                    // The deserialized policy list replaces the current one outright; the null
                    // guard just above has no lasting effect on the result.
                    policyInfoList = policyInfoDB.Policy;
                }

                // If the config DB is missing, the in-memory configInfo keeps its defaults. The
                // next getModelXMLInfo call then sees a changed identity and gathers fresh data.
                if (File.Exists(Path.Combine(ConfigManager.Instance.MetaDataDir, ConfigInfoDBFileName)))
                {
                    lock (_sync)
                    {
                        using (StreamReader outputFile = new StreamReader(Path.Combine(ConfigManager.Instance.MetaDataDir, ConfigInfoDBFileName)))
                        {
                            realData = outputFile.ReadToEnd();
                            outputFile.Close();
                        }
                    }

                    configInfo = JsonConverter<ConfigInfoDB>.Instance.Deserialize(realData);
                }
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Error(className + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);

                result = false;
            }

            return result;
        }

        /// <summary>
        /// Writes the catalogue, policies, machine identity and the install/update counts to the
        /// metadata directory. It returns false if any step throws; files written before the
        /// failure stay on disk.
        /// </summary>
        private bool SaveItemDB()
        {
            bool result = true;
            try
            {
                ItemInfoDB itemDB = new ItemInfoDB();
                itemDB.Data = itemInfoList;
                PolicyInfoDB policyDB = new PolicyInfoDB();
                policyDB.Policy = policyInfoList;

                // The current identity is stamped into configInfo here, so the next
                // getModelXMLInfo compares against what was saved.
                configInfo.SerialNumber = SystemInformation.Instance.SerialNumber;
                configInfo.OS = SystemInformation.Instance.OS;
                configInfo.TestMode = SystemInformation.Instance.TestMode ? "Y" : "N";

                // The counts come from the display lists, so items hidden by policy or superseded
                // by another revision are not counted. Driver entries count only when their SWCate
                // is Driver.
                int installCount = driverItemList.FindAll(i => i.SWCate == SWCate.Driver && i.ResultStatus == InstallResultType.INSTALL_AVAILABLE).Count;
                installCount += appItemList.FindAll(i => i.Status == InstallResultType.INSTALL_AVAILABLE).Count;

                int updateCount = driverItemList.FindAll(i => i.SWCate == SWCate.Driver && i.ResultStatus == InstallResultType.UPDATE_AVAILABLE).Count;
                updateCount += appItemList.FindAll(i => i.Status == InstallResultType.UPDATE_AVAILABLE).Count;

                lock (_sync)
                {
                    File.WriteAllText(Path.Combine(ConfigManager.Instance.MetaDataDir, ItemInfoDBFileName), (JObject.FromObject(itemDB)).ToString());
                    File.WriteAllText(Path.Combine(ConfigManager.Instance.MetaDataDir, PolicyInfoDBFileName), (JObject.FromObject(policyDB)).ToString());
                    File.WriteAllText(Path.Combine(ConfigManager.Instance.MetaDataDir, ConfigInfoDBFileName), (JObject.FromObject(configInfo)).ToString());
                    // Example: three install-available entries and one update-available entry
                    // produce "InstallCount:3", a newline, then "UpdateCount:1".
                    File.WriteAllText(Path.Combine(ConfigManager.Instance.MetaDataDir, InstallCountFileName), "InstallCount:" + installCount.ToString() + Environment.NewLine + "UpdateCount:" + updateCount.ToString());
                }

                Log.Information("Save item information into DB.");
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Error(className + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Full refresh without the busy and resume guards of RefreshItemStatus, and without
        /// changing Initialized on success. A missing EULA or a non-matching product returns true
        /// without doing anything.
        /// </summary>
        public async Task<bool> RefreshItemList()
        {
            // SystemInformation is initialized here with a fixed worker name before its flags are
            // read.
            SystemInformation.Instance.Init("Quavilor Update 3 User Mode Worker");
            if (!SystemInformation.Instance.Eula)
            {
                Log.Information("Cannot refresh data source.(NEED_EULA)");
                return true;
            }
            if (!SystemInformation.Instance.IsQuavilorPC)
            {
                Log.Information("Cannot refresh data source.(This model is not Quavilor Product)");
                return true;
            }
           
            // Only a failed data-source pass yields false; every early gate returns true.
            if (!await getDataSource())
            {
                return false;
            }
            makeInstallItemList();
            // No HDM items after rebuilding means no model data; this is flagged as a system
            // error, but the call still returns true and nothing is saved.
            if (!Instance.HasInstallItem)
            {
                SystemError = true;
                Initialized = true;
                Log.Information("Cannot gather model HDM XML.");
                Log.Verbose("Leave DataSourceManager::RefreshItemStatus");
                return true;
            }
            SaveItemDB();

            return true;

        }

        /// <summary>
        /// Refresh item status
        /// </summary>
        public async Task<bool> RefreshItemStatus()
        {
            // Guarded refresh: it is skipped while jobs await resume, while another init or
            // refresh is running (Initialized is false), or without EULA acceptance. Each skip
            // returns true.
            if (NeedResume)
            {
                Log.Information("Cannot refresh data source.(NEED_RESUME)");
                return true;
            }
            if (!Initialized)
            {
                Log.Information("Cannot refresh data source.(BUSY)");
                return true;
            }
            if (!SystemInformation.Instance.Eula)
            {
                Log.Information("Cannot refresh data source.(NEED_EULA)");
                return true;
            }

            // Initialized is set false here as a busy marker, and every exit path below sets it
            // back to true.
            NeedResume = false;
            Initialized = false;
            SystemError = false;
            bool result = false;
            result = await getDataSource();
            if(!result)
            {
                Initialized = true;
                return false;
            }
            makeInstallItemList();
            if (!Instance.HasInstallItem) 
            {
                SystemError = true;
                Initialized = true;
                Log.Information("Cannot gather model HDM XML.");
                Log.Verbose("Leave DataSourceManager::RefreshItemStatus");
                return true;
            }
            SaveItemDB();

            Initialized = true;
            Log.Verbose("Leave DataSourceManager::RefreshItemStatus");
            return result;
        }

        /// <summary>
        /// Overlays saved per-item progress (step, stage, status) onto matching install entries. It
        /// returns true if at least one entry matched, and false for an empty store or an empty
        /// install list.
        /// </summary>
        public bool loadInstallItemList()
        {
            Log.Verbose("Enter DataSourceManager::loadInstallItemList");
            bool result = false;
            foreach (InstInfo item in InstallStatusDB.Instance.GetAllItemStatus())
            {
                if (installItemList == null)
                {
                    break;
                }
                else if (installItemList.Count > 0)
                {
                    // Matched by comparing the Guid's string form with the stored Id, so the
                    // stored Id must use the same Guid text format.
                    if (installItemList.Any(ii => ii.Guid.ToString() == item.Id))
                    {
                        InstallItem iteminstall = installItemList.First(ii => ii.Guid.ToString() == item.Id);
                        iteminstall.ProcessStep = item.CmdSeq;
                        // If parsing fails, TryParse assigns the enum's default value, so an
                        // unreadable stored stage or status resets the field rather than keeping
                        // its old value.
                        Enum.TryParse<InstallStage>(item.Stage, out iteminstall.Stage);
                        Enum.TryParse<InstallStatus>(item.Status, out iteminstall.Status);

                        result = true;
                    }
                }
            }

            Log.Verbose("Enter DataSourceManager::loadInstallItemList");
            return result;
        }

        /// <summary>
        /// Places one catalogue item into the driver list, the app list, or both, then removes
        /// entries that this item supersedes or that supersede it. Any exception is logged, and the
        /// remaining steps for this item are skipped.
        /// </summary>
        private void AddOrUpdateDisplayItem(ItemInfo item)
        {
            try
            {
                // Any category other than App goes to the driver list, and any category other than
                // Driver goes to the app list, so an item in a third category is processed for
                // both.
                if (item.SWCate2 != SWCate.App)
                {
                    if (driverItemList == null)
                    {
                        driverItemList = new List<DriverDisplayName>();
                    }

                    // The existing entry with the same Guid is removed first, so re-adding an item
                    // never duplicates it.
                    if (driverItemList.Any(ii => ii.Guid == item.Guid))
                    {
                        DriverDisplayName ItemToRemove = driverItemList.First(ii => ii.Guid == item.Guid);

                        driverItemList.Remove(ItemToRemove);
                    }
                    // An item is shown when it is condition-available or already done, when it has
                    // no condition result and its verification is not NOT_SUPPORTED, or when its
                    // condition is not available but it is installed at some version.
                    if ((item.status.ConditionResult != ConditionResult.UNKNOWN &&
                    (item.status.ConditionResult == ConditionResult.CONDITION_AVAILABLE || item.status.ConditionResult == ConditionResult.CONDITION_ALREADY_DONE)) ||
                    (item.status.ConditionResult == ConditionResult.UNKNOWN && item.status.VerifyResult != VerifyResult.NOT_SUPPORTED) ||
                    (item.status.ConditionResult == ConditionResult.CONDITION_NOT_AVAILABLE && item.status.VerifyResult != VerifyResult.NOT_INSTALLED && item.status.VerifyResult != VerifyResult.NOT_SUPPORTED))
                    {
                        // A display entry is added only if an install entry exists for the Guid;
                        // its stage and status are read from that install entry. Older entries
                        // with the same CIS and REV are dropped first.
                        if (installItemList.Exists(i => i.Guid == item.Guid))
                        {
                            driverItemList.RemoveAll(iItem => iItem.CIS == item.CIS && iItem.REV == item.REV);

                            driverItemList.Add(new DriverDisplayName
                            {
                                CIS = item.CIS,
                                REV = item.REV,
                                Thumbnail = item.Thumbnail,
                                Guid = item.Guid,
                                Name = string.IsNullOrEmpty(item.MultiLangTitle) ? item.DisplayName : item.MultiLangTitle,
                                Size = item.InstallFileSize,
                                Stage = installItemList.Find(i => i.Guid == item.Guid).Stage,
                                Version = string.IsNullOrEmpty(item.CurrentVersion) || item.CurrentVersion == "0" ? item.VerifyAttribute : item.CurrentVersion,
                                Architecture = item.Architecture,
                                MultiLangDesc = item.MultiLangDesc,
                                Keyword = item.Keyword,
                                SWCate = item.SWCate2,
                                ResultStatus = getStatusName(item, installItemList.Find(i => i.Guid == item.Guid).VR, installItemList.Find(i => i.Guid == item.Guid).CR)
                            });
                        }

                        // TargetCISCode is a semicolon-separated list of CIS codes that this item
                        // replaces. For example, "AAA;BBB" removes every entry whose CIS is AAA or
                        // BBB.
                        if (driverItemList.Exists(i => item.TargetCISCode.Split(';').Contains(i.CIS)))
                        {
                            driverItemList.RemoveAll(i => item.TargetCISCode.Split(';').Contains(i.CIS));
                        }
                        // The reverse case: if any listed entry's own catalogue item targets this
                        // item's CIS, every entry with this CIS is removed, including the one just
                        // added.
                        if (driverItemList.Exists(i => itemInfoList.Find(l => l.Guid == i.Guid).TargetCISCode.Split(';').Contains(item.CIS)))
                        {
                            driverItemList.RemoveAll(i => i.CIS == item.CIS);
                        }

                        // Only the highest REV of a CIS is kept. Entries with a lower REV by
                        // string comparison are removed, so "02" removes "01".
                        if (driverItemList.Exists(i => i.CIS == item.CIS && String.Compare(i.REV, item.REV) < 0))
                        {
                            driverItemList.RemoveAll(i => i.CIS == item.CIS && String.Compare(i.REV, item.REV) < 0);
                        }
                        // When a higher REV of the same CIS is already listed, this item's own
                        // entry is removed if that higher entry is installable or updatable, or if
                        // the higher entry is installed and this item is also installed.
                        // Otherwise, if this item is available or simply not installed, the
                        // higher-REV entries are removed instead.
                        if (driverItemList.Exists(i => i.CIS == item.CIS && String.Compare(i.REV, item.REV) > 0 && (i.ResultStatus == InstallResultType.INSTALL_AVAILABLE || i.ResultStatus == InstallResultType.UPDATE_AVAILABLE)))
                        {
                            driverItemList.RemoveAll(i => i.CIS == item.CIS && i.REV == item.REV);
                        }
                        else if (driverItemList.Exists(i => i.CIS == item.CIS && String.Compare(i.REV, item.REV) > 0 && i.ResultStatus == InstallResultType.INSTALLED &&
                        (item.status.VerifyResult != VerifyResult.NOT_INSTALLED && item.status.VerifyResult != VerifyResult.NOT_SUPPORTED)))
                        {
                            driverItemList.RemoveAll(i => i.CIS == item.CIS && i.REV == item.REV);
                        }
                        else if (driverItemList.Exists(i => i.CIS == item.CIS && String.Compare(i.REV, item.REV) > 0 &&
                        (item.status.ConditionResult == ConditionResult.CONDITION_AVAILABLE || 
                        (item.status.ConditionResult == ConditionResult.UNKNOWN && item.status.VerifyResult == VerifyResult.NOT_INSTALLED))))
                        {
                            driverItemList.RemoveAll(i => i.CIS == item.CIS && String.Compare(i.REV, item.REV) > 0);
                        }
                    }
                }
                // The app branch repeats the driver rules against appItemList, with one extra
                // target-code check and an extra verification step for "SM2" media.
                if (item.SWCate2 != SWCate.Driver)
                {
                    if (appItemList == null)
                    {
                        appItemList = new List<AppDisplayName>();
                    }

                    if (appItemList.Any(ii => ii.Guid == item.Guid))
                    {
                        AppDisplayName ItemToRemove = appItemList.First(ii => ii.Guid == item.Guid);
                        appItemList.Remove(ItemToRemove);
                    }

                    // For "SM2" items, the install entry's VR is recomputed through VerifyHandler.
                    // UPPER_VERSION_INSTALLED also marks the condition as already done, and
                    // results other than current or lower become NOT_INSTALLED.
                    if (item.MediaType == "SM2")
                    {
                        // The version is passed by ref, but the refreshed value is not stored back
                        // into the catalogue item here.
                        string version = getItemInfo(item.Guid).CurrentVersion;
                        VerifyResult vr = new VerifyHandler().GetResult(getItemInfo(item.Guid), ref version);
                        if (vr == VerifyResult.UPPER_VERSION_INSTALLED)
                        {
                            if (installItemList.Exists(i => i.Guid == item.Guid))
                            {
                                installItemList.Find(i => i.Guid == item.Guid).VR = vr;
                                installItemList.Find(i => i.Guid == item.Guid).CR = ConditionResult.CONDITION_ALREADY_DONE;
                            }
                        }
                        else if (vr == VerifyResult.CURRENT_VERSION_INSTALLED || vr == VerifyResult.LOWER_VERSION_INSTALLED)
                        {
                            if (installItemList.Exists(i => i.Guid == item.Guid))
                            {
                                installItemList.Find(i => i.Guid == item.Guid).VR = vr;
                            }
                        }
                        else
                        {
                            if (installItemList.Exists(i => i.Guid == item.Guid))
                            {
                                installItemList.Find(i => i.Guid == item.Guid).VR = VerifyResult.NOT_INSTALLED;
                            }
                        }
                    }
                    // Same visibility test as the driver branch; it reads the catalogue item's
                    // status, not the VR just recomputed on the install entry.
                    if ((item.status.ConditionResult != ConditionResult.UNKNOWN &&
                        (item.status.ConditionResult == ConditionResult.CONDITION_AVAILABLE || item.status.ConditionResult == ConditionResult.CONDITION_ALREADY_DONE)) ||
                        (item.status.ConditionResult == ConditionResult.UNKNOWN && item.status.VerifyResult != VerifyResult.NOT_SUPPORTED) ||
                        (item.status.ConditionResult == ConditionResult.CONDITION_NOT_AVAILABLE && item.status.VerifyResult != VerifyResult.NOT_INSTALLED && item.status.VerifyResult != VerifyResult.NOT_SUPPORTED))
                    {
                        // The app SWCate is App for "SM2" media and APPLICATION otherwise. A store
                        // ID is filled in only when the item is verified by UWAID.
                        if (installItemList.Exists(i => i.Guid == item.Guid))
                        {
                            appItemList.RemoveAll(iItem => iItem.CIS == item.CIS && iItem.REV == item.REV);

                            appItemList.Add(new AppDisplayName
                            {
                                CIS = item.CIS,
                                REV = item.REV,
                                SWCate = item.MediaType == "SM2" ? SWCate.App : SWCate.APPLICATION,
                                Thumbnail = item.Thumbnail,
                                Guid = item.Guid,
                                Name = string.IsNullOrEmpty(item.MultiLangTitle) ? item.DisplayName : item.MultiLangTitle,
                                Size = item.InstallOrgFileSize,
                                Keyword = item.Keyword,
                                StoreID = item.VerifyType == CheckType.UWAID ? item.Verify.Param1 : string.Empty,
                                Status = getStatusName(item, installItemList.Find(i => i.Guid == item.Guid).VR, installItemList.Find(i => i.Guid == item.Guid).CR)
                            });
                        }

                        // Same target-list removal as for drivers. The Trim calls in the next
                        // checks only strip outer whitespace of the whole list, not spaces around
                        // each code.
                        if (appItemList.Exists(i => item.TargetCISCode.Split(';').Contains(i.CIS)))
                        {
                            appItemList.RemoveAll(i => item.TargetCISCode.Split(';').Contains(i.CIS));
                        }
                        if (appItemList.Exists(i => itemInfoList.Find(l => l.Guid == i.Guid).TargetCISCode.Trim().Split(';').Contains(item.CIS)))
                        {
                            appItemList.RemoveAll(i => i.CIS == item.CIS);
                        }
                        // Also removes entries listed in the target codes of the first catalogue
                        // item that shares this item's CISCode, which may differ from this item
                        // when several revisions share the code.
                        if (appItemList.Exists(i => itemInfoList.Find(l => l.CISCode == item.CISCode).TargetCISCode.Trim().Split(';').Contains(i.CIS)))
                        {
                            appItemList.RemoveAll(i => itemInfoList.Find(l => l.CISCode == item.CISCode).TargetCISCode.Trim().Split(';').Contains(i.CIS));
                        }

                        // Same REV precedence rules as the driver list, applied to app entries and
                        // their Status field.
                        if (appItemList.Exists(i => i.CIS == item.CIS && String.Compare(i.REV, item.REV) < 0))
                        {
                            appItemList.RemoveAll(i => i.CIS == item.CIS && String.Compare(i.REV, item.REV) < 0);
                        }
                        if (appItemList.Exists(i => i.CIS == item.CIS && String.Compare(i.REV, item.REV) > 0 && (i.Status == InstallResultType.INSTALL_AVAILABLE || i.Status == InstallResultType.UPDATE_AVAILABLE)))
                        {
                            appItemList.RemoveAll(i => i.CIS == item.CIS && i.REV == item.REV);
                        }
                        else if (appItemList.Exists(i => i.CIS == item.CIS && String.Compare(i.REV, item.REV) > 0 && i.Status == InstallResultType.INSTALLED &&
                        (item.status.VerifyResult != VerifyResult.NOT_INSTALLED && item.status.VerifyResult != VerifyResult.NOT_SUPPORTED)))
                        {
                            appItemList.RemoveAll(i => i.CIS == item.CIS && i.REV == item.REV);
                        }
                        else if (appItemList.Exists(i => i.CIS == item.CIS && String.Compare(i.REV, item.REV) > 0 && (item.status.ConditionResult == ConditionResult.CONDITION_AVAILABLE ||
                        (item.status.ConditionResult == ConditionResult.UNKNOWN && item.status.VerifyResult == VerifyResult.NOT_INSTALLED))))
                        {
                            appItemList.RemoveAll(i => i.CIS == item.CIS && String.Compare(i.REV, item.REV) > 0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Error(className + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
            }
        }

        /// <summary>
        /// Replaces by Guid. The new entry is always appended at the end, so a replaced item moves
        /// to the end of the list.
        /// </summary>
        private void AddOrUpdateInstallItem(InstallItem item)
        {
            if (installItemList == null)
            {
                installItemList = new List<InstallItem>();
            }

            if (installItemList.Any(ii => ii.Guid == item.Guid))
            {
                InstallItem ItemToRemove = installItemList.First(ii => ii.Guid == item.Guid);
                installItemList.Remove(ItemToRemove);
            }

            installItemList.Add(item);
        }

        /// <summary>
        /// Merges one item into the catalogue: it sets the localized title and description, then
        /// replaces any older copy while keeping that copy's downloadPath.
        /// </summary>
        private void AddOrUpdateItemInfo(ItemInfo item)
        {
            string lang = SystemInformation.Instance.Language;
            // Items whose CIS starts with six zeros take their title and description from fixed
            // localized-string keys instead of their XML.
            if(item.CIS.StartsWith("000000"))
            {
                item.MultiLangTitle = LocalizedStringManager.Instance.GetString("Drivers_SystemBios_Title");
                item.MultiLangDesc = LocalizedStringManager.Instance.GetString("Drivers_SystemBios_Desc");
            }
            else
            {
                // "UWA" items keep their existing localized text; all others read it from their
                // XML element, which must be present for this call.
                item.MultiLangTitle = item.ModelRev != "UWA" ? XMLManager.Instance.getCurrentLangValue(lang, item.XmlElement.Element("MultiLangDisplayName")) : item.MultiLangTitle;
                item.MultiLangDesc = item.ModelRev != "UWA" ? XMLManager.Instance.getCurrentLangValue(lang, item.XmlElement.Element("DDesc")) : item.MultiLangDesc;
            }

            if (itemInfoList == null)
            {
                itemInfoList = new List<ItemInfo>();
            }

            // Up to two older entries can be replaced: one with the same Guid, and one with the
            // same ModelRev, CIS and REV. Each passes its downloadPath to the new item, so an
            // already downloaded package is still found.
            if (itemInfoList.Any(ii => ii.Guid == item.Guid))
            {
                ItemInfo ItemToRemove = itemInfoList.First(ii => ii.Guid == item.Guid);
                item.downloadPath = ItemToRemove.downloadPath;
                itemInfoList.Remove(ItemToRemove);
            }

            if (itemInfoList.Any(ii => ii.ModelRev == item.ModelRev && ii.CIS == item.CIS && ii.REV == item.REV))
            {
                ItemInfo ItemToRemove = itemInfoList.First(ii => ii.ModelRev == item.ModelRev && ii.CIS == item.CIS && ii.REV == item.REV);
                item.downloadPath = ItemToRemove.downloadPath;
                itemInfoList.Remove(ItemToRemove);
            }

            itemInfoList.Add(item);
        }

        /// <summary>
        /// Deletes every catalogue item of the given model revision, together with install entries
        /// that share their CIS and REV, whatever those entries' revision.
        /// </summary>
        private void RemoveItemInfo(DataSourceType type, string modelRev)
        {
            if (itemInfoList == null)
            {
                return;
            }

            // The matches are copied first so the lists can be changed while looping over the
            // copy.
            List<ItemInfo> oldModelRevItems = new List<ItemInfo>();
            oldModelRevItems.AddRange(itemInfoList.Where(i => i.ModelRev == modelRev));

            for (int i = 0; i < oldModelRevItems.Count; i++)
            {
                if (installItemList != null)
                {
                    List<InstallItem> installItems = new List<InstallItem>();
                    installItems.AddRange(installItemList.Where(ii => (ii.CIS == oldModelRevItems[i].CIS && ii.REV == oldModelRevItems[i].REV)));
                    foreach (InstallItem installItem in installItems)
                    {
                        try
                        {
                            installItemList.Remove(installItem);
                        }
                        catch (Exception ex)
                        {
                            string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                            string methodName = MethodBase.GetCurrentMethod().Name;
                            Log.Warning(className + ">" + methodName + " : " + ex.Message);
                            Log.Verbose(ex.StackTrace);
                        }
                    }
                }

                // Each removal is attempted separately, so one failure is logged and does not stop
                // the rest.
                try
                {
                    itemInfoList.Remove(oldModelRevItems[i]);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex.Message);
                    Log.Verbose(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Rebuilds the install, driver and app lists from scratch in source order HDM, ADDSW,
        /// PATCH. The order matters because later items can remove display entries added earlier
        /// through the supersede rules.
        /// </summary>
        public void makeInstallItemList()
        {
            Log.Verbose("Enter DataSourceManager::makeInstallItemList");

            installItemList.Clear();
            driverItemList.Clear();
            appItemList.Clear();

            // Items whose ItemType is "INFORMATION" or "HARDWARE" in any case never get install or
            // display entries.
            foreach (ItemInfo item in itemInfoList.FindAll(i => i.DataSourceType == DataSourceType.HDM && i.ItemType.ToUpper() != "INFORMATION" && i.ItemType.ToUpper() != "HARDWARE"))
            {
                AddOrUpdateInstallItem(makeInstallItem(item));
                AddOrUpdateDisplayItem(item);
            }

            foreach (ItemInfo item in itemInfoList.FindAll(i => i.DataSourceType == DataSourceType.ADDSW && i.ItemType.ToUpper() != "INFORMATION" && i.ItemType.ToUpper() != "HARDWARE"))
            {
                AddOrUpdateInstallItem(makeInstallItem(item));
                // ADDSW items always get an install entry, but are shown only when they have a
                // decisive condition result other than not-available, or are installed at some
                // version.
                if ((item.status.ConditionResult != ConditionResult.CONDITION_NOT_AVAILABLE && item.status.ConditionResult != ConditionResult.UNKNOWN) ||
                    (item.status.VerifyResult != VerifyResult.NOT_INSTALLED && item.status.VerifyResult != VerifyResult.NOT_SUPPORTED))
                {
                    AddOrUpdateDisplayItem(item);
                }
            }

            foreach (ItemInfo item in itemInfoList.FindAll(i => i.DataSourceType == DataSourceType.PATCH && i.ItemType.ToUpper() != "INFORMATION" && i.ItemType.ToUpper() != "HARDWARE"))
            {
                AddOrUpdateInstallItem(makeInstallItem(item));

                // PATCH items are shown only when condition-available.
                if (item.status.ConditionResult == ConditionResult.CONDITION_AVAILABLE)
                {
                    // Applies only when the first condition is a BIOS check whose BIOS_VERSION is
                    // exactly six characters long.
                    if (item.ProcCondition != null && item.ProcCondition.Count > 0 && item.ProcCondition[0].Type == ProcType.BIOS && item.ProcCondition[0].ParamList.ContainsKey("BIOS_VERSION") && item.ProcCondition[0].ParamList["BIOS_VERSION"].Length == 6)
                    {
                        // The CISCode is rebuilt from parts of the BIOS version. For BIOS_VERSION
                        // "A12345", Substring(3,3) is "345" and Substring(1,2) is "12", which
                        // gives "0000000345012".
                        item.CISCode = string.Format("0000000{0}0{1}", item.ProcCondition[0].ParamList["BIOS_VERSION"].Substring(3, 3), item.ProcCondition[0].ParamList["BIOS_VERSION"].Substring(1, 2));
                    }
                    AddOrUpdateDisplayItem(item);
                }
            }

            // NoDisplay policies are applied last, after all supersede rules.
            checkPolicyFiltering(driverItemList, PolicyType.NoDisplay);
            checkPolicyFiltering(appItemList, PolicyType.NoDisplay);

            Log.Verbose("Leave DataSourceManager::makeInstallItemList");
        }

        /// <summary>
        /// Accepts either display list type as an object; any other type is ignored. Every policy
        /// of the given key removes the entries whose CISCode starts with the policy value,
        /// ignoring case, so value "ab" removes "AB123".
        /// </summary>
        public void checkPolicyFiltering(object list, PolicyType type = PolicyType.NoDisplay)
        {
            if (list is List<DriverDisplayName>)
            {
                foreach (PolicyInfo policy in policyInfoList.FindAll(i => i.Key == type))
                {
                    if (((List<DriverDisplayName>)list).Exists(l => l.CISCode.ToUpper().StartsWith(policy.Value.ToUpper())))
                    {
                        Log.Information(string.Format("No Display : {0}", policy.Value));
                        ((List<DriverDisplayName>)list).RemoveAll(l => l.CISCode.ToUpper().StartsWith(policy.Value.ToUpper()));
                    }
                }
            }
            else if (list is List<AppDisplayName>)
            {
                foreach (PolicyInfo policy in policyInfoList.FindAll(i => i.Key == type))
                {
                    if (((List<AppDisplayName>)list).Exists(l => l.CISCode.ToUpper().StartsWith(policy.Value.ToUpper())))
                    {
                        Log.Information(string.Format("No Display : {0}", policy.Value));
                        ((List<AppDisplayName>)list).RemoveAll(l => l.CISCode.ToUpper().StartsWith(policy.Value.ToUpper()));
                    }
                }
            }
        }

        /// <summary>
        /// Fills in missing download sizes from the server. Information, hardware and App items are
        /// skipped, and a server answer of 0 or less leaves the size unchanged.
        /// </summary>
        public void checkFileSize(List<ItemInfo> list)
        {
            Log.Verbose("Enter DataSourceManager::checkFileSize");
            foreach (var item in list)
            {
                if (item.ItemType.ToUpper() == "INFORMATION" || item.ItemType.ToUpper() == "HARDWARE" || item.SWCate2 == SWCate.App)
                {
                    continue;
                }
                if (item.InstallFileSize <= 0)
                {
                    long fileSize = ServerInterface.Instance.GetFileSize(item.FURL);
                    if (fileSize > 0)
                    {
                        item.InstallFileSize = fileSize;
                    }
                }
            }
            Log.Verbose("Leave DataSourceManager::checkFileSize");
        }

        /// <summary>
        /// Verifies installed versions for all items concurrently with Parallel.ForEach, sharing
        /// one VerifyHandler across iterations. Each item gets its result and the current version
        /// reported by the handler.
        /// </summary>
        public void checkVerifyResult(List<ItemInfo> list)
        {
            Log.Verbose("Enter DataSourceManager::checkVerifyResult");
            VerifyHandler handler = new VerifyHandler();
            Parallel.ForEach(list, (item) =>
            {
                if (item.ItemType.ToUpper() != "INFORMATION" && item.ItemType.ToUpper() != "HARDWARE")
                {
                    try
                    {
                        // Items with an UNKNOWN verify type, or already marked NOT_SUPPORTED, keep
                        // their previous result.
                        if (item.VerifyType != CheckType.UNKNOWN && item.getVerifyResult() != VerifyResult.NOT_SUPPORTED)
                        {
                            // The expected version goes in as the start value; the handler's ref
                            // output becomes CurrentVersion.
                            string version = item.VerifyAttribute;
                            item.setVerifyResult(handler.GetResult(item, ref version));
                            item.CurrentVersion = version;
                        }
                    }
                    catch (Exception ex)
                    {
                        string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                        string methodName = MethodBase.GetCurrentMethod().Name;
                        Log.Error(className + ">" + methodName + " : " + ex.Message);
                        Log.Verbose(ex.StackTrace);
                    }
                }
                Log.Verbose(string.Format("{0} - VerifyResult : {1}", item.CISCode, item.status.VerifyResult.ToString()));
            });
            Log.Verbose("Leave DataSourceManager::checkVerifyResult");
        }

        /// <summary>
        /// Computes condition results concurrently with one shared ConditionHandler. An item with
        /// no condition list gets CONDITION_NONE, which getStatusName maps to NOT_SUPPORTED.
        /// </summary>
        public void checkCondition(List<ItemInfo> list)
        {
            Log.Verbose("Enter DataSourceManager::checkCondition");
            ConditionHandler handler = new ConditionHandler();
            Parallel.ForEach(list, (item) =>
            {
                if (item.ItemType.ToUpper() != "INFORMATION" && item.ItemType.ToUpper() != "HARDWARE")
                {
                    try
                    {
                        if (item.ProcCondition != null)
                        {
                            item.setUpdateResult(handler.GetResult(item));
                        }
                        else
                        {
                            item.setUpdateResult(ConditionResult.CONDITION_NONE);
                        }
                    }
                    catch (Exception ex)
                    {
                        string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                        string methodName = MethodBase.GetCurrentMethod().Name;
                        Log.Error(className + ">" + methodName + " : " + ex.Message);
                        Log.Verbose(ex.StackTrace);
                    }
                }
            });
            Log.Verbose("Leave DataSourceManager::checkCondition");
        }

        /// <summary>
        /// Purges catalogue items of an HDM, PATCH or ADDSW revision that has been replaced.
        /// Example: a stored HDMRev of "R1" and a new value of "R2" remove all "R1" items; an empty
        /// old or new value removes nothing.
        /// </summary>
        private void RefreshItemInfoDB(Dictionary<DataSourceType, string> modelRev)
        {
            if (modelRev == null)
            {
                return;
            }

            foreach (var rev in modelRev)
            {
                string oldModelRev = "";
                switch (rev.Key)
                {
                    case DataSourceType.HDM:
                        oldModelRev = ConfigManager.Instance.HDMRev;
                        break;
                    case DataSourceType.PATCH:
                        oldModelRev = ConfigManager.Instance.PatchRev;
                        break;
                    case DataSourceType.ADDSW:
                        oldModelRev = ConfigManager.Instance.AddSWRev;
                        break;
                    default:
                        oldModelRev = "";
                        break;
                }

                if (!string.IsNullOrEmpty(oldModelRev) && !string.IsNullOrEmpty(rev.Value) && rev.Value != oldModelRev)
                {
                    RemoveItemInfo(rev.Key, oldModelRev);
                }
            }
        }

        /// <summary>
        /// Adds one source entry per revision in the configuration, fetching from the server where
        /// needed, then records the update time. Nothing is added when revisions are unavailable or
        /// HDM has none.
        /// </summary>
        private void GatherSourceInformation(List<DataSourceInformation> xmlList)
        {
            Log.Verbose("Enter DataSourceManager::GatherSourceInformation");
            // Reading modelRev may trigger a server query the first time; the purge runs before
            // any new sources are added.
            RefreshItemInfoDB(modelRev);
            if (modelRev == null)
            {
                Log.Information("Fail to get a modelRevInfo");
                Log.Debug(SystemInformation.Instance.ToString());
            }
            else if (modelRev.ContainsKey(DataSourceType.HDM) && modelRev[DataSourceType.HDM] == null)
            {
                Log.Information("It hasn't any HDM Information");
            }
            else
            {
                // The loop walks the configured revisions, but the data source it builds uses the
                // revision from modelRev.
                foreach (var currentRev in ConfigManager.Instance.GetSU3Rev())
                {
                    bool isCached = false;
                    string metadataPath = string.IsNullOrEmpty(currentRev.Value) ? string.Empty : ConfigManager.Instance.MetaDataPath(currentRev.Value);

                    List<XMLInfo> ss = new List<XMLInfo>();

                    // The server is used when the stored revision is empty or outdated, when its
                    // JSON file is missing, or in test mode. getServerRev then also saves the new
                    // revision to the configuration.
                    if (string.IsNullOrEmpty(currentRev.Value) || currentRev.Value != modelRev[currentRev.Key] || !File.Exists(metadataPath) || SystemInformation.Instance.TestMode)
                    {
                        ss = getServerRev(currentRev.Key, modelRev[currentRev.Key]);
                        xmlList.Add(new DataSourceInformation(currentRev.Key, modelRev[currentRev.Key], isCached, ss));
                    }
                    else
                    {
                        // Otherwise the per-revision JSON file becomes the source, with the
                        // revision itself as hashCode.
                        isCached = true;
                        ss.Add(new XMLInfo()
                        {
                            hashCode = currentRev.Value,
                            fURL = metadataPath
                        });
                        xmlList.Add(new DataSourceInformation(currentRev.Key, currentRev.Value, isCached, ss));
                    }
                }
                // The timestamp is saved after a full gather, restarting the 24-to-27-hour window
                // used by modelRev and getModelXMLInfo.
                ConfigManager.Instance.LastUpdateDT = DateTime.Now;
                ConfigManager.Instance.SaveConfigFile();
            }
            Log.Verbose("Leave DataSourceManager::GatherSourceInformation");
        }

        /// <summary>
        /// Directory of the executing assembly taken from its escaped code base, with percent
        /// escapes decoded. It returns null if the path cannot be built.
        /// </summary>
        public string GetAssemblyDirectory()
        {
            try
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().EscapedCodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
            catch (Exception)
            {
                
            }
            return null;
        }

        /// <summary>
        /// Decides, for each data source, whether to read cached JSON or fetch from the server, and
        /// returns the list for getDataSource. Online it returns null when no revisions are
        /// available; in media mode it uses XML files found beside the assembly.
        /// </summary>
        public List<DataSourceInformation> getModelXMLInfo()
        {
            List<DataSourceInformation> xmlList = new List<DataSourceInformation>();

            if (!ConfigManager.Instance.MediaMode)
            {
                bool isCached = false;

                // Null signals that no revision information is available; getDataSource treats it
                // the same as an empty list.
                if (modelRev == null)
                {
                    return null;
                }

                RefreshItemInfoDB(modelRev);
                Log.Verbose("Enter DataSourceManager::getModelXMLInfo");

                // The branches are checked in order: first a stale LastUpdateDT, then a changed
                // machine identity, then test mode, and finally the normal per-revision cache
                // check.
                if (DateTime.Now.Subtract(ConfigManager.Instance.LastUpdateDT).TotalMinutes >= (1440 + randomMinutes))
                {
                    GatherSourceInformation(xmlList);
                }
                else if (configInfo.SerialNumber != SystemInformation.Instance.SerialNumber || configInfo.OS != SystemInformation.Instance.OS || configInfo.TestMode != (SystemInformation.Instance.TestMode ? "Y" : "N"))
                {
                    // The new identity is stored in configInfo before gathering, so the same
                    // change does not trigger again.
                    configInfo.SerialNumber = SystemInformation.Instance.SerialNumber;
                    configInfo.OS = SystemInformation.Instance.OS;
                    configInfo.TestMode = SystemInformation.Instance.TestMode ? "Y" : "N";

                    GatherSourceInformation(xmlList);
                }
                else if (SystemInformation.Instance.TestMode)
                {
                    // In test mode, a revision is reused only when the configuration holds the
                    // same key and value and its cached JSON file exists and has items. Every
                    // other revision is fetched from the server.
                    Dictionary<DataSourceType, string> cachedRev = ConfigManager.Instance.GetSU3Rev();

                    foreach (var mr in modelRev)
                    {
                        if (cachedRev.Any(cache => (cache.Key == mr.Key && cache.Value == mr.Value)))
                        {
                            string metaDataPath = string.IsNullOrEmpty(mr.Value) ? string.Empty : ConfigManager.Instance.MetaDataPath(mr.Value);

                            List<XMLInfo> ss = new List<XMLInfo>();
                            if (string.IsNullOrEmpty(mr.Value) || mr.Value != modelRev[mr.Key] || !File.Exists(metaDataPath) || XMLManager.Instance.ReadItemInfoListFromJson(metaDataPath).Count == 0)
                            {
                                isCached = false;
                                ss = getServerRev(mr.Key, modelRev[mr.Key]);
                                xmlList.Add(new DataSourceInformation(mr.Key, modelRev[mr.Key], isCached, ss));
                            }
                            else
                            {
                                isCached = true;
                                ss.Add(new XMLInfo()
                                {
                                    hashCode = mr.Value,
                                    fURL = metaDataPath
                                });
                                xmlList.Add(new DataSourceInformation(mr.Key, mr.Value, isCached, ss));
                            }
                        }
                        else
                        {
                            List<XMLInfo> ss = new List<XMLInfo>();
                            isCached = false;
                            ss = getServerRev(mr.Key, modelRev[mr.Key]);
                            xmlList.Add(new DataSourceInformation(mr.Key, modelRev[mr.Key], isCached, ss));
                        }
                    }
                }
                else
                {
                    // Normal path: walks the configured revisions. It refetches a revision when it
                    // is empty, differs from modelRev, or has no file, or, for HDM only, when its
                    // JSON holds no items.
                    Dictionary<DataSourceType, string> cachingRev = ConfigManager.Instance.GetSU3Rev();
                    Dictionary<DataSourceType, string> serverRev = null;
                    foreach (var mr in cachingRev)
                    {
                        string metaDataPath = string.IsNullOrEmpty(mr.Value) ? string.Empty : ConfigManager.Instance.MetaDataPath(mr.Value);
                        
                        List<XMLInfo> ss = new List<XMLInfo>();
                        if (string.IsNullOrEmpty(mr.Value) || mr.Value != modelRev[mr.Key] || !File.Exists(metaDataPath) || ((mr.Key == DataSourceType.HDM) && XMLManager.Instance.ReadItemInfoListFromJson(metaDataPath).Count == 0))
                        {
                            isCached = false;
                            // The server revision map is fetched at most once per call, and only
                            // when a source needs it; its revision, not modelRev's, is used for
                            // that source.
                            serverRev = serverRev == null ? ServerInterface.Instance.getModelRev() : serverRev;
                            ss = getServerRev(mr.Key, serverRev[mr.Key]);
                            xmlList.Add(new DataSourceInformation(mr.Key, serverRev[mr.Key], isCached, ss));
                        }
                        else
                        {
                            isCached = true;
                            ss.Add(new XMLInfo()
                            {
                                hashCode = mr.Value,
                                fURL = metaDataPath
                            });
                            xmlList.Add(new DataSourceInformation(mr.Key, mr.Value, isCached, ss));
                        }
                    }
                    // LastUpdateDT moves only when the server was actually asked, so fully cached
                    // passes do not extend the window.
                    if (serverRev != null)
                    {
                        ConfigManager.Instance.LastUpdateDT = DateTime.Now;
                        ConfigManager.Instance.SaveConfigFile();
                    }
                }
            }
            else
            {
                // Media mode: sources are taken from disk next to the assembly, and the directory
                // name serves as the revision.
                string dirPath = GetAssemblyDirectory();
                DirectoryInfo di = new DirectoryInfo(dirPath);
                FileInfo[] fi = di.GetFiles("IMGPKG*.XML");
                DirectoryInfo metaDir = new DirectoryInfo(ConfigManager.Instance.MetaDataDir);
                DirectoryInfo dir = new DirectoryInfo(dirPath);
                // A "<directory name>.CACHE" file in the metadata directory takes priority and
                // becomes a single cached HDM source; only the first match is used.
                FileInfo[] cachedFile = metaDir.GetFiles(dir.Name + ".CACHE");

                if (cachedFile.Length > 0)
                {
                    List<XMLInfo> ss = new List<XMLInfo>();
                    string revInfo = dir.Name;
                    ss.Add(new XMLInfo()
                    {
                        hashCode = revInfo,
                        fURL = cachedFile[0].FullName
                    });
                    xmlList.Add(new DataSourceInformation(DataSourceType.HDM, dir.Name, true, ss));
                }
                else
                {
                    // Without a cache file, each IMGPKG*.XML file becomes its own non-cached HDM
                    // source; with no such files the list stays empty.
                    foreach (FileInfo item in fi)
                    {
                        List<XMLInfo> ss = new List<XMLInfo>();
                        string revInfo = dir.Name;
                        ss.Add(new XMLInfo()
                        {
                            hashCode = revInfo,
                            fURL = item.FullName
                        });
                        xmlList.Add(new DataSourceInformation(DataSourceType.HDM, di.Name, false, ss));
                    }
                }
            }

            Log.Verbose("Leave DataSourceManager::getModelXMLInfo");
            return xmlList;
        }

        /// <summary>
        /// Get server rev information and store the rev in the configuration
        /// </summary>
        public List<XMLInfo> getServerRev(KeyValuePair<DataSourceType, string> modelRev)
        {
            return getServerRev(modelRev.Key, modelRev.Value);
        }

        /// <summary>
        /// Asks the server for the XML info list of a source revision, then records that revision
        /// in the configuration and saves it. The recorded revision is what later cache checks
        /// compare against.
        /// </summary>
        public List<XMLInfo> getServerRev(DataSourceType key, string value)
        {
            Log.Verbose("Enter DataSourceManager::getServerRev :{0}, {1}", key.ToString(), value);
            List<XMLInfo> ss = ServerInterface.Instance.getORCAInfo(key, value);
            ConfigManager.Instance.SetSU3Rev(key, value);
            ConfigManager.Instance.SaveConfigFile();
            Log.Verbose("Leave DataSourceManager::getServerRev");
            return ss;
        }

        /// <summary>
        /// Returns the first item of the SELFUPDATE source, read from cache when its stored
        /// revision is current and its JSON has items, and from the server otherwise. It returns
        /// null when revisions are unavailable or the source yields no items.
        /// </summary>
        public ItemInfo getSelfUpdateXMLInfo()
        {
            if (modelRev == null)
            {
                return null;
            }

            string metaSelfUpdateRev = ConfigManager.Instance.SelfUpdateRev;
            string metadataPath = string.IsNullOrEmpty(metaSelfUpdateRev) ? string.Empty : ConfigManager.Instance.MetaDataPath(metaSelfUpdateRev);

            List<XMLInfo> ss = new List<XMLInfo>();

            // The revision map must contain a SELFUPDATE key; indexing a missing key throws.
            string newRev = modelRev[SU3.Information.DataSourceType.SELFUPDATE];
            DataSourceInformation sourceInfo = null;

            if (string.IsNullOrEmpty(metaSelfUpdateRev) || metaSelfUpdateRev != newRev || !File.Exists(metadataPath) || XMLManager.Instance.ReadItemInfoListFromJson(metadataPath).Count == 0)
            {
                ss = getServerRev(DataSourceType.SELFUPDATE, newRev);
                sourceInfo = new DataSourceInformation(DataSourceType.SELFUPDATE, newRev, false, ss);
            }
            else
            {
                ss.Add(new XMLInfo()
                {
                    hashCode = newRev,
                    fURL = metadataPath
                });
                sourceInfo = new DataSourceInformation(DataSourceType.SELFUPDATE, newRev, true, ss);
            }

            ItemInfo item = XMLManager.Instance.getItemInfo(sourceInfo, true).FirstOrDefault();
            if (item != null)
            {
                return item;
            }
            return null;
        }

        /// <summary>
        /// Re-checks "MediaInstaller" items, rebuilds and saves the lists, refreshes "SM2" verify
        /// results, then returns one driver-shaped entry per install entry, ordered by
        /// MediaSequence.
        /// </summary>
        public List<DriverDisplayName> getAllItemDisplayNameList()
        {
            Log.Verbose("Enter DataSourceManager::getAllItemDisplayNameList");
            List<DriverDisplayName> dList = new List<DriverDisplayName>();

            // Only items tagged "MediaInstaller" are re-verified and re-conditioned; the rest keep
            // their stored results.
            List<ItemInfo> list = itemInfoList.FindAll(i => i.ModelRev == "MediaInstaller");
            checkVerifyResult(list);
            checkCondition(list);


            foreach (ItemInfo item in list)
            {
                AddOrUpdateItemInfo(item);
            }
            // The lists are rebuilt and saved before the "SM2" refresh below, so the saved counts
            // reflect the results before that refresh.
            makeInstallItemList();
            SaveItemDB();
            // Selects non-driver "SM2" install entries. Each Guid is expected to be in the
            // catalogue, because Find returning null would throw here.
            List<InstallItem> tmpItems = installItemList.FindAll(i => itemInfoList.Find(l => l.Guid == i.Guid).SWCate2 != SWCate.Driver &&
                                                                      itemInfoList.Find(l => l.Guid == i.Guid).MediaType == "SM2");

            foreach (InstallItem item in tmpItems)
            {
                string version = getItemInfo(item.Guid).CurrentVersion;
                VerifyResult vr = new VerifyHandler().GetResult(getItemInfo(item.Guid), ref version);
                if (vr == VerifyResult.UPPER_VERSION_INSTALLED)
                {
                    item.VR = vr;
                    item.CR = ConditionResult.CONDITION_ALREADY_DONE;
                }
                else if (vr == VerifyResult.CURRENT_VERSION_INSTALLED || vr == VerifyResult.LOWER_VERSION_INSTALLED)
                {
                    item.VR = vr;
                }
                else
                {
                    item.VR = VerifyResult.NOT_INSTALLED;
                }
            }

            // This list is built from all install entries rather than driverItemList, so supersede
            // and NoDisplay filtering do not apply to it.
            foreach (InstallItem item in installItemList)
            {
                if (itemInfoList.Any(e => e.Guid == item.Guid))
                {
                    ItemInfo ItemToDisplay = itemInfoList.Find(e => e.Guid == item.Guid);
                    dList.Add(new DriverDisplayName
                    {
                        CIS = ItemToDisplay.CIS,
                        REV = ItemToDisplay.REV,
                        SWCate = ItemToDisplay.SWCate2,
                        Thumbnail = ItemToDisplay.Thumbnail,
                        Guid = ItemToDisplay.Guid,
                        Name = string.IsNullOrEmpty(ItemToDisplay.MultiLangTitle) ? ItemToDisplay.DisplayName : ItemToDisplay.MultiLangTitle,
                        Size = ItemToDisplay.InstallFileSize,
                        Stage = item.Stage,
                        Version = string.IsNullOrEmpty(ItemToDisplay.CurrentVersion) || ItemToDisplay.CurrentVersion == "0" ? ItemToDisplay.VerifyAttribute : ItemToDisplay.CurrentVersion,
                        Architecture = ItemToDisplay.Architecture,
                        MultiLangDesc = ItemToDisplay.MultiLangDesc,
                        Keyword = ItemToDisplay.Keyword,
                        ResultStatus = getStatusName(ItemToDisplay, item.VR, item.CR)
                    });
                }
            }

            Log.Verbose("Leave DataSourceManager::getDriverDisplayNameList");
            // Sorted by each item's MediaSequence, looked up by Guid.
            return dList.OrderBy(i => itemInfoList.Find(l => l.Guid == i.Guid).MediaSequence).ToList();
        }

        /// <summary>
        /// Re-checks every non-driver item that has an install entry, rebuilds and saves, refreshes
        /// "SM2" install entries, then returns the app display list sorted by MediaSequence.
        /// </summary>
        public List<AppDisplayName> getAppDisplayNameList()
        {
            Log.Verbose("Enter DataSourceManager::getAppDisplayNameList");
            // Reads the install list before makeInstallItemList rebuilds it, so items without an
            // entry at that point are not re-checked.
            List<ItemInfo> list = itemInfoList.FindAll(i => installItemList.Exists(l => l.Guid == i.Guid) && i.SWCate2 != SWCate.Driver);
            checkVerifyResult(list);
            checkCondition(list);
            foreach (ItemInfo item in list)
            {
                AddOrUpdateItemInfo(item);
            }
            makeInstallItemList();
            SaveItemDB();
            List<InstallItem> tmpItems = installItemList.FindAll(i => itemInfoList.Find(l => l.Guid == i.Guid).SWCate2 != SWCate.Driver &&
                                                                      itemInfoList.Find(l => l.Guid == i.Guid).MediaType == "SM2");

            foreach (InstallItem item in tmpItems)
            {
                string version = getItemInfo(item.Guid).CurrentVersion;
                VerifyResult vr = new VerifyHandler().GetResult(getItemInfo(item.Guid), ref version);
                if (vr == VerifyResult.UPPER_VERSION_INSTALLED)
                {
                    item.VR = vr;
                    item.CR = ConditionResult.CONDITION_ALREADY_DONE;
                }
                else if (vr == VerifyResult.CURRENT_VERSION_INSTALLED || vr == VerifyResult.LOWER_VERSION_INSTALLED)
                {
                    item.VR = vr;
                }
                else
                {
                    item.VR = VerifyResult.NOT_INSTALLED;
                }
            }

            Log.Verbose("Leave DataSourceManager::getAppDisplayNameList");
            // The returned entries were built during makeInstallItemList, so their Status reflects
            // results from before the "SM2" refresh above.
            return appItemList.OrderBy(i => itemInfoList.Find(l => l.Guid == i.Guid).MediaSequence).ToList();
        }

        /// <summary>
        /// Builds download entries for HDM items that are neither App nor information or hardware,
        /// without re-verifying them. Each needs a matching install entry for its stage and status.
        /// </summary>
        public List<DriverDisplayName> getDriverDownloadList()
        {
            Log.Verbose("Enter DataSourceManager::getDriverDownloadList");
            
            List<ItemInfo> list = itemInfoList.FindAll(i => i.DataSourceType == DataSourceType.HDM && i.SWCate2 != SWCate.App && i.ItemType.ToUpper() != "INFORMATION" && i.ItemType.ToUpper() != "HARDWARE");
            List<DriverDisplayName> dList = new List<DriverDisplayName>();

            foreach (ItemInfo item in list)
            {
                dList.Add(new DriverDisplayName {
                    CIS = item.CIS,
                    REV = item.REV,
                    Thumbnail = item.Thumbnail,
                    Guid = item.Guid,
                    Name = item.MultiLangTitle,
                    Size = item.InstallFileSize,
                    Stage = installItemList.Find(i => i.Guid == item.Guid).Stage,
                    Version = item.VerifyAttribute,
                    Architecture = item.Architecture,
                    MultiLangDesc = item.MultiLangDesc,
                    Keyword = item.Keyword,
                    ResultStatus = getStatusName(item,installItemList.Find(i => i.Guid == item.Guid).VR, installItemList.Find(i => i.Guid == item.Guid).CR)
                });

                // Applying the filter after each addition gives the same result as filtering once
                // at the end.
                checkPolicyFiltering(dList, PolicyType.NoDisplay);
            }

            return dList.OrderBy(i => itemInfoList.Find(l => l.Guid == i.Guid).MediaSequence).ToList();
        }

        /// <summary>
        /// Re-verifies and re-conditions every driver item, rebuilds and saves the lists, then
        /// returns the driver display list sorted by MediaSequence.
        /// </summary>
        public List<DriverDisplayName> getDriverDisplayNameList()
        {
            Log.Verbose("Enter DataSourceManager::getDriverDisplayNameList");
            List<ItemInfo> list = itemInfoList.FindAll(e => e.SWCate2 == SWCate.Driver);
            checkVerifyResult(list);
            checkCondition(list);
            foreach (ItemInfo item in list)
            {
                AddOrUpdateItemInfo(item);
            }
            makeInstallItemList();
            SaveItemDB();
            Log.Verbose("Leave DataSourceManager::getDriverDisplayNameList");
            return driverItemList.OrderBy(i => itemInfoList.Find(l => l.Guid == i.Guid).MediaSequence).ToList();
        }

        /// <summary>
        /// Maps a given set of install entries to driver-shaped entries, after copying each entry's
        /// condition result back onto its catalogue item.
        /// </summary>
        public List<DriverDisplayName> getDriverDisplayNameList(List<InstallItem> list)
        {
            Log.Verbose("Enter DataSourceManager::getDriverDisplayNameList(List<InstallItem> list)");
            foreach (InstallItem item in list)
            {
                if (itemInfoList.Exists(l => l.Guid == item.Guid))
                {
                    itemInfoList.Find(l => l.Guid == item.Guid).status.ConditionResult = item.CR;
                }
            }

            // ErrorType is a direct cast of the entry's Percentage value. Sizes here use the
            // original file size rather than the install size.
            List<DriverDisplayName> dList = list.Select(i => new DriverDisplayName
            {
                Thumbnail = itemInfoList.Find(l => l.Guid == i.Guid).Thumbnail,
                Guid = i.Guid,
                Name = itemInfoList.Find(l => l.Guid == i.Guid).MultiLangTitle,
                Size = itemInfoList.Find(l => l.Guid == i.Guid).InstallOrgFileSize,
                ErrorType = (ErrorMessageType)i.Percentage,
                ResultStatus = getStatusName(itemInfoList.Find(l => l.Guid == i.Guid), i.VR, i.CR)
            }).OrderBy(i => itemInfoList.Find(l => l.Guid == i.Guid).MediaSequence).ToList();

            Log.Verbose("Leave DataSourceManager::getDriverDisplayNameList(List<InstallItem> list)");
            return dList;
        }

        /// <summary>
        /// Maps a condition and verify result pair to a user-facing status; the item supplies only
        /// its category and data source.
        /// </summary>
        public static InstallResultType getStatusName(ItemInfo item, VerifyResult vr, ConditionResult cr)
        {
            SWCate category = item.SWCate2;
            DataSourceType dataSourceType = item.DataSourceType;

            // Condition-available means update when something is installed at any version, and
            // install when nothing is. Example: AVAILABLE with LOWER_VERSION_INSTALLED gives
            // UPDATE_AVAILABLE.
            if (cr == ConditionResult.CONDITION_AVAILABLE)
            {
                if (vr == SU3.Utils.VerifyResult.NOT_INSTALLED)
                {                    
                    return InstallResultType.INSTALL_AVAILABLE;                   
                }
                else
                {
                    return InstallResultType.UPDATE_AVAILABLE;
                }
            }
            else if (cr == ConditionResult.CONDITION_ALREADY_DONE)
            {
                // Already done is always reported as installed, whatever the verify result.
                return InstallResultType.INSTALLED;
            }
            else if(cr == ConditionResult.UNKNOWN)
            {
                // With no condition result, a lower installed version counts as installable only
                // for drivers. An app with LOWER_VERSION_INSTALLED is reported as INSTALLED.
                if (vr == VerifyResult.NOT_SUPPORTED)
                {
                    return InstallResultType.NOT_SUPPORTED;
                }
                else if (vr == VerifyResult.NOT_INSTALLED || (category == SWCate.Driver && vr == VerifyResult.LOWER_VERSION_INSTALLED))
                {
                    return InstallResultType.INSTALL_AVAILABLE;
                }
                else
                {
                    return InstallResultType.INSTALLED;
                }
            }
            else if(cr == ConditionResult.CONDITION_NOT_AVAILABLE)
            {
                // Not-available items can show a status only when they come from ADDSW: a current
                // or higher version is INSTALLED, and a lower version is INSTALL_AVAILABLE for
                // drivers and INSTALLED otherwise.
                if(dataSourceType == DataSourceType.ADDSW)
                {
                    if (vr == VerifyResult.CURRENT_VERSION_INSTALLED || vr == VerifyResult.UPPER_VERSION_INSTALLED)
                    {
                        return InstallResultType.INSTALLED;
                    }
                    else if (vr == VerifyResult.LOWER_VERSION_INSTALLED)
                    {
                        if (category != SWCate.Driver)
                        {
                            return InstallResultType.INSTALLED;
                        }
                        else
                        {
                            return InstallResultType.INSTALL_AVAILABLE;
                        }
                    }
                }

                // Every other not-available case, and any other condition result such as
                // CONDITION_NONE, yields NOT_SUPPORTED.
                return InstallResultType.NOT_SUPPORTED;
            }
            else
            {
                return InstallResultType.NOT_SUPPORTED;
            }
        }

        /// <summary>
        /// Looks up by the concatenated CIS and REV. First throws when nothing matches, and the
        /// exception reaches the caller.
        /// </summary>
        public ItemDetailInfo getItemDetailInfo(string cis, string rev)
        {
            Log.Verbose("Enter DataSourceManager::getItemDetailInfo");
            // CISCode is split as an 11-character CIS plus a 2-character REV; for "ABCDEFGHIJK01"
            // that gives "ABCDEFGHIJK" and "01". A shorter code throws.
            ItemDetailInfo idi = itemInfoList.Where(i => i.CISCode == cis + rev).Select(i => new ItemDetailInfo
            {
                Guid = i.Guid,
                CIS = i.CISCode.Substring(0, 11),
                REV = i.CISCode.Substring(11, 2),
                MediaType = i.MediaType,
                Version = i.CurrentVersion,
                MultiLangTitle = i.MultiLangTitle,
                MultiLangDesc = i.MultiLangDesc,
                Thumbnail = i.Thumbnail,
                ScreenShot = i.Screenshot
            }).First();
            Log.Verbose("Leave DataSourceManager::getItemDetailInfo");
            return idi;
        }

        /// <summary>
        /// Guid-based detail lookup. With no match it returns an empty ItemDetailInfo, and if the
        /// projection throws it returns null.
        /// </summary>
        public ItemDetailInfo getItemDetailInfo(Guid guid)
        {
            ItemDetailInfo idi = null;
            Log.Verbose("Enter DataSourceManager::getItemDetailInfo(Guid)");
            try
            {
                // Export is false when any NoExport policy value is a case-insensitive prefix of
                // the item's CISCode.
                idi = itemInfoList.Where(i => i.Guid == guid).Select(i => new ItemDetailInfo
                {
                    Guid = i.Guid,
                    DataSourceType = i.DataSourceType.ToString(),
                    CIS = i.CISCode.Substring(0, 11),
                    REV = i.CISCode.Substring(11, 2),
                    SWCate = i.SWCate2,
                    MediaType = i.MediaType,
                    Version = getDisplayVersion(i),
                    Size = i.InstallFileSize,
                    Keyword = i.Keyword,
                    Export = !policyInfoList.FindAll(l => l.Key == PolicyType.NoExport).Exists(l => i.CISCode.ToUpper().StartsWith(l.Value.ToUpper())),
                    MultiLangTitle = string.IsNullOrEmpty(i.MultiLangTitle) ? i.DisplayName : i.MultiLangTitle,
                    MultiLangDesc = i.MultiLangDesc,
                    Thumbnail = i.Thumbnail,
                    ScreenShot = i.Screenshot
                }).FirstOrDefault();
                Log.Verbose("Leave DataSourceManager::getItemDetailInfo(Guid)");

                if (idi == null)
                {
                    idi = new ItemDetailInfo();
                }
            }
            catch (Exception)
            {
                
            }
            return idi;
        }

        /// <summary>
        /// Chooses which version to display. The expected version (VerifyAttribute) is shown for
        /// items that are not installed, unsupported, condition-available, or lower-version
        /// drivers. The installed CurrentVersion is shown otherwise, unless it is null, empty or
        /// "0".
        /// </summary>
        private string getDisplayVersion(ItemInfo i)
        {
            if (i.status.ConditionResult == ConditionResult.UNKNOWN)
            {
                if (i.status.VerifyResult == VerifyResult.NOT_INSTALLED || i.status.VerifyResult == VerifyResult.NOT_SUPPORTED)
                {
                    return i.VerifyAttribute;
                }
                else if (i.status.VerifyResult == VerifyResult.LOWER_VERSION_INSTALLED && i.SWCate2 == SWCate.Driver)
                {
                    return i.VerifyAttribute;
                }
                else if (i.CurrentVersion == null || string.IsNullOrEmpty(i.CurrentVersion) || i.CurrentVersion == "0")
                {
                    return i.VerifyAttribute;
                }
                else
                {
                    return i.CurrentVersion;
                }
            }
            else if (i.status.ConditionResult == ConditionResult.CONDITION_AVAILABLE)
            {
                return i.VerifyAttribute;
            }
            else if (i.CurrentVersion == null || string.IsNullOrEmpty(i.CurrentVersion) || i.CurrentVersion == "0")
            {
                return i.VerifyAttribute;
            }
            else
            {
                return i.CurrentVersion;
            }
        }

        /// <summary>
        /// Filters the live install list by exact CISCode; an empty input gives an empty result.
        /// </summary>
        public List<InstallItem> getInstallItemList(List<string> cisCode)
        {
            return installItemList.FindAll(i => cisCode.Exists(c => c == i.CISCode));
        }

        public List<InstallItem> getInstallItemList(List<Guid> guid)
        {
            return installItemList.FindAll(i => guid.Exists(c => c == i.Guid));
        }

        /// <summary>
        /// Returns the live list, so callers' changes affect this manager's state.
        /// </summary>
        public List<InstallItem> getInstallItemList()
        {
            return installItemList;
        }

        /// <summary>
        /// Builds fresh entries through the constructor at Start/Ready; unlike makeInstallItem, it
        /// does not set AutoUpdate through the initializer.
        /// </summary>
        public List<InstallItem> makeInstallItemList(List<ItemInfo> list)
        {
            List<InstallItem> dList = list.Select(i => new InstallItem(InstallStage.Start, InstallStatus.Ready, i.Guid, i.status.VerifyResult, i.status.ConditionResult, i.CISCode, i.AutoInstall) 
            { 
                Category = i.SWCate2
            }).ToList();

            return dList;
        }

        /// <summary>
        /// Creates a new entry at Start/Ready carrying the item's current verify and condition
        /// results, its CISCode, its category, and its AutoInstall flag as AutoUpdate.
        /// </summary>
        public InstallItem makeInstallItem(ItemInfo itemInfo)
        {
            InstallItem dList = new InstallItem()
            {
                Stage = InstallStage.Start,
                Status = InstallStatus.Ready,
                Guid = itemInfo.Guid,
                VR = itemInfo.status.VerifyResult,
                CR = itemInfo.status.ConditionResult,
                CISCode = itemInfo.CISCode,
                AutoUpdate = itemInfo.AutoInstall,
                Category = itemInfo.SWCate2
            };

            return dList;
        }

        /// <summary>
        /// Returns null when the Guid is unknown, because DefaultIfEmpty(null) makes First yield
        /// null instead of throwing.
        /// </summary>
        public DownloadItem getDownloadItem(Guid guid)
        {
            Log.Verbose("Enter DataSourceManager::getDownloadItem");
            DownloadItem di = null;

            try
            {
                di = itemInfoList.Where(i => i.Guid == guid).Select(i => new DownloadItem(guid, i.FURL, i.InstallPath, i.InstallFile)).DefaultIfEmpty(null).First();
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Warning(className + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
            }

            Log.Debug("Download item: GUID(" + guid.ToString() + "), Exist(" + (di != null ? "Y" : "N") + ")");
            Log.Verbose("Leave DataSourceManager::getDownloadItem");
            return di;
        }

        /// <summary>
        /// Builds the install command data for a catalogue item and resumes from the step saved on
        /// its install entry, if one exists. An unknown Guid gives null.
        /// </summary>
        public ProcessItem getProcessItem(Guid guid)
        {
            Log.Verbose("Enter DataSourceManager::getProcessItem");
            ProcessItem pi = null;

            try
            {
                if (itemInfoList.Any(i => i.Guid == guid))
                {
                    ItemInfo info = itemInfoList.First(i => i.Guid == guid);

                    pi = new ProcessItem(guid, info.InstallFile, info.InstallPara1, info.InstallPara2, info.getInstCmd);
                    pi.installPath = info.InstallPath;

                    // ProcessStep is the value that loadInstallItemList restored from the install
                    // status store, so a resumed install continues at its saved step.
                    if (installItemList != null && installItemList.Any(i => i.Guid == info.Guid))
                    {
                        InstallItem ii = installItemList.First(i => i.Guid == info.Guid);
                        pi.ProcessStep = ii.ProcessStep;
                    }
                }
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Warning(className + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
            }

            Log.Debug("Process item: GUID(" + guid.ToString() + "), Exist(" + (pi != null ? "Y" : "N") + ")");
            Log.Verbose("Leave DataSourceManager::getProcessItem");
            return pi;
        }

        /// <summary>
        /// Returns null when no item matches, because the exception from First is caught and
        /// logged.
        /// </summary>
        public VerifyItem getVerifyItem(string cis, string rev)
        {
            Log.Verbose("Enter DataSourceManager::getVerifyItem");
            VerifyItem vi = null;

            try
            {
                vi = itemInfoList.Where(i => i.CISCode == cis + rev).Select(i => new VerifyItem(cis, rev, i.Verify)).First();
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Warning(className + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
            }
            Log.Verbose("Leave DataSourceManager::getVerifyItem");
            return vi;
        }

        /// <summary>
        /// Plain Find lookups that return null when nothing matches.
        /// </summary>
        public ItemInfo getItemInfo(Guid guid)
        {
            return itemInfoList.Find(i => i.Guid == guid);
        }

        public ItemInfo getItemInfo(DataSourceType type, string cis, string rev)
        {
            return itemInfoList.Find(i => i.DataSourceType == type && i.CISCode == cis + rev);
        }

        /// <summary>
        /// Creates a history record for the item, stamped with the current UTC time in "yyyy-MM-dd
        /// HH:mm:ss" and this machine's identity. The action type and result code are left empty
        /// here; an unknown Guid gives null.
        /// </summary>
        public ItemWorkHistory getHistoryItem(Guid guid)
        {
            SystemInformation si = SystemInformation.Instance;
            return itemInfoList.Where(i => i.Guid == guid).Select(i => new ItemWorkHistory
            {
                XMLVERSION = "3.0",
                SN = si.SerialNumber,
                REGION = si.Region,
                OS = si.OS,
                LANG = si.Language,
                CLIENTVERSION = si.ClientVersion,
                ETC = "",
                TESTMODE = si.TestMode ? "TEST" : "NONE",
                SWMTYPE = "",
                CIS = i.CISCode.Substring(0, 11),
                REV = i.CISCode.Substring(11, 2),
                AUTOINSTALL = i.AutoInstall ? "Y" : "N",
                ACTIONTYPE = "",
                RESULTCODE = "",
                ACTIONDT = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
            }).FirstOrDefault();
        }

        /// <summary>
        /// Sends this machine's pending action-log records as one request and removes them from the
        /// file only after the server accepts it. No records counts as success.
        /// </summary>
        public bool sendHistoryInfoToServer()
        {
            string actionInfo = string.Empty;
            HistoryHandler historyHandler = new HistoryHandler();
            bool result = false;

            try
            {
                // Only records whose serial number matches this machine are sent; records from
                // other serial numbers stay in the file.
                List<ItemWorkHistory> contents = historyHandler.ReadHistoryFromFile(ConfigManager.Instance.LocalTempActionLogFile).FindAll(i => i.SN == SystemInformation.Instance.SerialNumber);
                
                if (contents == null || contents.Count <= 0)
                {
                    result = true;
                }
                else
                {
                    // The header fields of the request are taken from the first record; every
                    // matching record goes into REQUEST.
                    ActionLog act = new ActionLog()
                    {
                        XMLVERSION = contents[0].XMLVERSION,
                        SN = contents[0].SN,
                        REGION = contents[0].REGION,
                        OS = contents[0].OS,
                        LANG = contents[0].LANG,
                        CLIENTVERSION = contents[0].CLIENTVERSION,
                        ETC = contents[0].ETC,
                        TESTMODE = contents[0].TESTMODE,
                        REQUEST = contents
                    };

                    actionInfo = JsonConverter<ActionLog>.Instance.Serialize(act);

                    Log.Verbose("Enter DataSourceManager::sendHistroyInfoToServer");
                    result = ServerInterface.Instance.sendHistory(actionInfo);

                    // The file is read again before rewriting, so records that do not belong to
                    // this serial number are kept as they are.
                    if (result)
                    {
                        List<ItemWorkHistory> remainContents = historyHandler.ReadHistoryFromFile(ConfigManager.Instance.LocalTempActionLogFile);
                        remainContents.RemoveAll(i => i.SN == SystemInformation.Instance.SerialNumber);
                        historyHandler.WriteActionLogOnFile(remainContents);
                    }
                    Log.Debug("Send history to server: " + actionInfo);
                    Log.Verbose("Leave DataSourceManager::sendHistroyInfoToServer");
                }
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Error(className + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Builds the history view for one serial number, filtered by current region, OS and
        /// language, for items still in the catalogue, newest first. It returns null if anything
        /// throws, for example a non-numeric result code.
        /// </summary>
        public async Task<List<HistoryInfo>> GetHistoryListAsync(string sn)
        {
            try
            {
                // An empty RESULTCODE becomes 0. Each field is looked up again by CIS and REV, so
                // the first catalogue match supplies the Guid, name and version.
                List<HistoryInfo> hList = new HistoryHandler().ReadHistoryFromFileAsync().Where(l => l.SN == sn && l.REGION == SystemInformation.Instance.Region && l.OS == SystemInformation.Instance.OS && l.LANG == SystemInformation.Instance.Language && itemInfoList.Exists(i => i.CIS == l.CIS && i.REV == l.REV)).Select(l => new HistoryInfo
                {
                    Guid = itemInfoList.Find(i => i.CIS == l.CIS && i.REV == l.REV).Guid,
                    Date = l.ACTIONDT,
                    DriverName = string.IsNullOrEmpty(itemInfoList.Find(i => i.CIS == l.CIS && i.REV == l.REV).MultiLangTitle) ? itemInfoList.Find(i => i.CIS == l.CIS && i.REV == l.REV).DisplayName : itemInfoList.Find(i => i.CIS == l.CIS && i.REV == l.REV).MultiLangTitle,
                    Result = l.RESULTCODE == "" ? 0 : Int32.Parse(l.RESULTCODE),
                    Retry = true,
                    Type = l.SWMTYPE,
                    Version = itemInfoList.Find(i => i.CIS == l.CIS && i.REV == l.REV).CurrentVersion
                }).OrderByDescending(i => i.Date).ToList();

                // Retry is turned off for entries whose item currently has INSTALLED status
                // according to getStatusName.
                foreach (HistoryInfo info in hList)
                {
                    ItemInfo item = itemInfoList.Find(i => i.Guid == info.Guid);
                    if (getStatusName(item, item.getVerifyResult(), item.getUpdateResult()) == InstallResultType.INSTALLED)
                    {
                        info.Retry = false;
                    }
                }

                return hList;
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Error(className + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Same filtering and mapping as the async variant, but it reads the temporary history
        /// file, leaves Retry at its default, and keeps file order instead of sorting by date.
        /// </summary>
        public List<HistoryInfo> GetHistoryList(string sn)
        {
            try
            {
                List<HistoryInfo> hList = new HistoryHandler().ReadHistoryFromFile(ConfigManager.Instance.LocalTempHistoryFile).Where(l => l.SN == sn && l.REGION == SystemInformation.Instance.Region && l.OS == SystemInformation.Instance.OS && l.LANG == SystemInformation.Instance.Language && itemInfoList.Exists(i => i.CIS == l.CIS && i.REV == l.REV)).Select(l => new HistoryInfo
                {
                    Guid = itemInfoList.Find(i => i.CIS == l.CIS && i.REV == l.REV).Guid,
                    Date = l.ACTIONDT,
                    DriverName = string.IsNullOrEmpty(itemInfoList.Find(i => i.CIS == l.CIS && i.REV == l.REV).MultiLangTitle) ? itemInfoList.Find(i => i.CIS == l.CIS && i.REV == l.REV).DisplayName : itemInfoList.Find(i => i.CIS == l.CIS && i.REV == l.REV).MultiLangTitle,
                    Result = l.RESULTCODE == "" ? 0 : Int32.Parse(l.RESULTCODE),
                    Type = l.SWMTYPE,
                    Version = itemInfoList.Find(i => i.CIS == l.CIS && i.REV == l.REV).CurrentVersion
                }).ToList();

                return hList;
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Error(className + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
                return null;
            }
        }

        public List<ItemInfo> SearchedItemInfoList
        {
            get;
            set;
        }
    }
}
