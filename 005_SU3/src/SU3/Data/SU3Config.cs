/*
 * Defines the stored engine settings (SU3Config with its nested SU3ConfigLog) and ConfigManager, a
 * lazily created singleton that loads those settings from a JSON file in the config directory and
 * exposes them as properties. Creating the instance runs LoadConfigFile, which creates the config,
 * metadata and data folders and falls back to SetDefault when the file is missing, empty or
 * unreadable. Most property setters change only the in-memory SU3Config; changes reach disk
 * through WriteConfigFile, which SaveConfigFile, SetDefault and the DownloadPath accessors call.
 * Reads and writes of the engine config file, and reads of the service config file, take the
 * shared static FileLock. ModifyServiceConfig separately edits a second service config file in the
 * same directory.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using SU3.CommonInterface;
using SU3.Information;
using SU3.SysMon;
using SU3.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace SU3.Data
{
    #region SU3Config

    /// <summary>
    /// This class defines json object of configuration.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SU3ConfigLog
    {
        /// <summary>
        /// Stored as given on deserialization; only ConfigManager.LogLevel's setter lowercases it.
        /// </summary>
        [JsonProperty("Level")]
        public string Level
        {
            get;
            set;
        }
        /// <summary>
        /// Maximum log file size in bytes. The constructor sets 1 MB (1048576), and that value
        /// stays when the JSON "Log" object omits MaxSize, because the constructor runs before
        /// properties are populated.
        /// </summary>
        [JsonProperty("MaxSize")]
        public long MaxSize
        {
            get;
            set;
        }

        /// <summary>
        /// When "Protocol" is absent from the JSON, Populate handling assigns the declared default
        /// of false during deserialization.
        /// </summary>
        [DefaultValue(false)]
        [JsonProperty("Protocol", DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool Protocol
        {
            get;
            set;
        }

        /// <summary>
        /// SetDefault later overrides this level with "trace" for a fresh configuration.
        /// </summary>
        public SU3ConfigLog()
        {
            Level = "info";
            MaxSize = 1 * 1024 * 1024;
        }
    }

    /// <summary>
    /// Opt-in JSON model of the engine config file. Each property maps to the key in its attribute.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SU3Config
    {
        /// <summary>
        /// Timestamps are DateTime.MinValue when absent from the file. SetDefault gives all of them
        /// except LastStatGatherTime a fixed early value.
        /// </summary>
        [JsonProperty("LastUpdateDT")]
        public DateTime LastUpdateDT
        {
            get;
            set;
        }

        [JsonProperty("LastNotifyDT")]
        public DateTime LastNotifyDT
        {
            get;
            set;
        }

        [JsonProperty("LastAutoUpdateDT")]
        public DateTime LastAutoUpdateDT
        {
            get;
            set;
        }

        [JsonProperty("LastBootUpTime")]
        public DateTime LastBootUpTime
        {
            get;
            set;
        }

        [JsonProperty("LastStatGatherTime")]
        public DateTime LastStatGatherTime
        {
            get;
            set;
        }

        /// <summary>
        /// Serialized under "HDMRevStr", not under the property name, so renaming the key stops
        /// existing files from filling this property.
        /// </summary>
        [JsonProperty("HDMRevStr")]
        public string HDMRev
        {
            get;
            set;
        }

        [JsonProperty("AddswRev")]
        public string AddSWRev
        {
            get;
            set;
        }

        [JsonProperty("PatchRev")]
        public string PatchRev
        {
            get;
            set;
        }

        [JsonProperty("SelfUpdateRev")]
        public string SelfUpdateRev
        {
            get;
            set;
        }

        [JsonProperty("PolicyRev")]
        public string PolicyRev
        {
            get;
            set;
        }

        [JsonProperty("SerialNumber")]
        public string SerialNumber
        {
            get;
            set;
        }

        [JsonProperty("Region")]
        public string Region
        {
            get;
            set;
        }

        [JsonProperty("OS")]
        public string OS
        {
            get;
            set;
        }

        [JsonProperty("Lang")]
        public string Lang
        {
            get;
            set;
        }

        [JsonProperty("BIOSVersion")]
        public string BIOSVersion
        {
            get;
            set;
        }

        [JsonProperty("ModelName")]
        public string ModelName
        {
            get;
            set;
        }

        /// <summary>
        /// Can be null after deserialization when the file has no "Log" object; ConfigManager's log
        /// accessors check for that.
        /// </summary>
        [JsonProperty("Log")] 
        public SU3ConfigLog LogConfig
        {
            get;
            set;
        }

        /// <summary>
        /// Raw stored path. ConfigManager.DownloadPath checks it on each read and may replace it.
        /// </summary>
        [JsonProperty("DownloadPath")]
        public string DownloadPath
        {
            get;
            set;
        }

        [JsonProperty("Tutorial")]
        public string Tutorial
        {
            get;
            set;
        }

        [JsonProperty("CheckEULA")]
        public string CheckEULA
        {
            get;
            set;
        }

        [JsonProperty("TestMode")]
        public string TestMode
        {
            get;
            set;
        }

        [JsonProperty("SelfUpdateTestMode")]
        public string SelfUpdateTestMode
        {
            get;
            set;
        }

        [JsonProperty("AutoUpdate")]
        public string AutoUpdate
        {
            get;
            set;
        }

        [JsonProperty("Notification")]
        public string Notification
        {
            get;
            set;
        }

        [JsonProperty("AllowMobileNetwork")]
        public string AllowMobileNetwork
        {
            get;
            set;
        }

        /// <summary>
        /// Null when absent; ConfigManager.Mode then reports "SYSTEM".
        /// </summary>
        [JsonProperty("Mode")]
        public string Mode
        {
            get;
            set;
        }

        /// <summary>
        /// get the absolute path for iso media file if "Mode" is MEDIA, 
        /// otherwise point media path in the applied folder.
        /// </summary>
        [JsonProperty("MediaInfo")]
        public string MediaInfo
        {
            get;
            set;
        }
    }

    #endregion

    /// <summary>
    /// Its path fields are instance fields, except _configDir, so UseMediaDir can redirect the
    /// config file name and the data and metadata folders while the config directory stays fixed.
    /// </summary>
    public class ConfigManager
    {
        #region Member
        /// <summary>
        /// Current settings. LoadConfigFile and SetDefault replace the whole object on each load or
        /// reset, and every pass-through property reads and writes it directly.
        /// </summary>
        private SU3Config _config;
        /// <summary>
        /// Set only by ModifyServiceConfig, which rereads the service file on each call before
        /// editing it.
        /// </summary>
        private SU3Service _serviceConfig;
        /// <summary>
        /// Becomes true once a Log object is loaded or LogLevel is set, and is never reset
        /// afterwards. While it is false, WriteConfigFile leaves the "Log" section out of the file.
        /// </summary>
        private bool _loadLogConfig = false;

        private string _configFile = "SU3Engine.cfg";
        /// <summary>
        /// UseMediaDir repoints the data folder, and the metadata folder below, under a given base
        /// directory.
        /// </summary>
        private string _dataDir = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"),
                                 "Quavilor", "QuavilorUpdate3", "data");
        private string _metadataDir = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"),
                                      "Quavilor", "QuavilorUpdate3", "metadata");

        /// <summary>
        /// Volatile so that the unlocked first check in Instance sees a fully published instance.
        /// </summary>
        private static volatile ConfigManager _instance;
        /// <summary>
        /// Static, unlike the other folder paths, so UseMediaDir does not change it.
        /// </summary>
        private static string _configDir = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"),
                                           "Quavilor", "QuavilorUpdate3", "config");
        private static readonly string _serviceConfigFile = "SU3Service.cfg";
        private static readonly string _localTempHistoryFile = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"),
                                      "Quavilor", "QuavilorUpdate3", "history", "historyTemp.jsn");
        /// <summary>
        /// Derived by appending ".bk", so historyTemp.jsn becomes historyTemp.jsn.bk.
        /// </summary>
        private static readonly string _localTempHistoryFileBackup = _localTempHistoryFile + ".bk";
        private static readonly string _localTempActionLogFile = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"),
                                      "Quavilor", "QuavilorUpdate3", "history", "actionLog.jsn");
        /// <summary>
        /// Static lock that guards config file access; it is also exposed through FileLock.
        /// </summary>
        private static readonly object _fileLock = new object();
        /// <summary>
        /// Guards only singleton creation in Instance.
        /// </summary>
        private static object _sync = new object();

        #endregion

        #region Public Property  

        public object FileLock => _fileLock;
        #region Property

        #region SU3 Revision
        /// <summary>
        /// These revision pass-throughs change memory only; they are saved by the next
        /// WriteConfigFile, for example through SaveConfigFile.
        /// </summary>
        public string HDMRev { get => _config.HDMRev; set => _config.HDMRev = value; }
        public string AddSWRev { get => _config.AddSWRev; set => _config.AddSWRev = value; }
        public string PatchRev { get => _config.PatchRev; set => _config.PatchRev = value; }
        public string SelfUpdateRev { get => _config.SelfUpdateRev; set => _config.SelfUpdateRev = value; }
        public string PolicyRev { get => _config.PolicyRev; set => _config.PolicyRev = value; }
        public string SerialNumber { get => _config.SerialNumber; set => _config.SerialNumber = value; }
        public string Region { get => _config.Region; set => _config.Region = value; }
        public string OS { get => _config.OS; set => _config.OS = value; }
        public string Lang { get => _config.Lang; set => _config.Lang = value; }
        public string ModelName { get => _config.ModelName; set => _config.ModelName = value; }
        public string BIOSVersion { get => _config.BIOSVersion; set => _config.BIOSVersion = value; }
        #endregion SU3 Revision

        /// <summary>
        /// Timestamps also stay in memory until the next save.
        /// </summary>
        public DateTime LastUpdateDT { get => _config.LastUpdateDT; set => _config.LastUpdateDT = value; }
        public DateTime LastNotifyDT { get => _config.LastNotifyDT; set => _config.LastNotifyDT = value; }
        public DateTime LastAutoUpdateDT { get => _config.LastAutoUpdateDT; set => _config.LastAutoUpdateDT = value; }
        public DateTime LastBootUpTime { get => _config.LastBootUpTime; set => _config.LastBootUpTime = value; }
        public DateTime LastStatGatherTime { get => _config.LastStatGatherTime; set => _config.LastStatGatherTime = value; }

        public string LocalTempHistoryFile => _localTempHistoryFile;

        public string LocalTempHistoryFileBackup => _localTempHistoryFileBackup;

        public string LocalTempActionLogFile => _localTempActionLogFile;

         /// <summary>
        /// Get the log level in lowercase letter.
        /// </summary>
        public string LogLevel
        {
            get
            {
                // Null when there is no Log object; no default level is supplied here.
                if (_config.LogConfig == null)
                {
                    return null;
                }
                return _config.LogConfig.Level;
            }
            set
            {
                // Marks the log section for saving so that WriteConfigFile keeps it. The value
                // must not be null because it is lowercased; for example, "Debug" is stored as
                // "debug".
                _loadLogConfig = true;
                if (_config.LogConfig == null)
                {
                    // Creates the section with constructor defaults (1 MB maximum size, Protocol
                    // false) before setting the level.
                    _config.LogConfig = new SU3ConfigLog();
                }
                _config.LogConfig.Level = value.ToLower();
            }
        }
        /// <summary>
        /// Get the log size in Bytes for maximum size of log file.
        /// </summary>
        public long LogMaxSize
        {
            get
            {
                //Default : 10MB
                if (_config.LogConfig != null && _config.LogConfig.MaxSize > 0)
                {
                    // A configured positive size is returned unchanged, so a loaded 2097152 gives
                    // 2097152.
                    return _config.LogConfig.MaxSize;
                }
                // A zero, negative or missing size falls back to 10 * 1024 * 1024 = 10485760
                // bytes.
                return (10 * 1024 * 1024);
            }
        }

        /// <summary>
        /// Get the log protocol state
        /// </summary>
        public bool LogProtocol
        {
            get
            {
                // False when the Log object is missing, so protocol logging is off by default.
                if (_config.LogConfig != null && _config.LogConfig.Protocol == true)
                {
                    return true;
                }
                return false;
            }
        }

        public string DownloadPath
        {
            get
            {
                // The stored path is replaced when it is empty, is not an existing directory, or
                // has no write access according to hasWriteAccessToFolder. The logged-on user's
                // Downloads folder is then stored and written to disk at once, so this getter can
                // write the config file.
                if (string.IsNullOrEmpty(_config.DownloadPath) || Directory.Exists(_config.DownloadPath) == false ||
                    SecurityPermission.hasWriteAccessToFolder(_config.DownloadPath) == false)
                {
                    _config.DownloadPath = KnownFolders.GetPathOfLoggedOnUser(KnownFolder.Downloads);
                    WriteConfigFile();
                }
                return _config.DownloadPath;
            }
            set
            {
                // Unlike the other setters, this one saves the whole config at once, including any
                // unsaved changes to other properties.
                _config.DownloadPath = value;
                WriteConfigFile();
            }
        }

        public string Tutorial { get => _config.Tutorial; set => _config.Tutorial = value; }

        public string CheckEULA { get => _config.CheckEULA; set => _config.CheckEULA = value; }

        public string AutoUpdate { get => _config.AutoUpdate; set => _config.AutoUpdate = value; }

        public string Notification { get => _config.Notification; set => _config.Notification = value; }

        public string AllowMobileNetwork { get => _config.AllowMobileNetwork; set => _config.AllowMobileNetwork = value; }

        public string DataDir => _dataDir;

        public string ConfigDir => _configDir;

        public string ConfigFile => _configFile;

        /// <summary>
        /// Reports "SYSTEM" when Mode is absent, but the stored value stays null until it is set.
        /// </summary>
        public string Mode { get => (_config.Mode == null) ? "SYSTEM" : _config.Mode; set => _config.Mode = value; }

        public string MetaDataDir
        {
            get
            {
                // Creates the folder on demand and swallows any failure, so callers still get the
                // path even when the folder could not be created.
                if (Directory.Exists(_metadataDir) == false)
                {
                    try
                    {
                        Directory.CreateDirectory(_metadataDir);
                    }
                    catch (Exception)
                    {

                    }
                }
                return _metadataDir;
            }
        }

        public string TestMode
        {
            get => _config.TestMode;
            set
            {
                _config.TestMode = value;
            }
        }

        public string ConfigFilePath
        {
            get
            {
                // Recomputed on each read, so it reflects a file name changed by UseMediaDir.
                return Path.Combine(_configDir, _configFile);
            }
        }

        public string SelfUpdateTestMode
        {
            get => _config.SelfUpdateTestMode;
            set
            {
                _config.SelfUpdateTestMode = value;
            }
        }

        /// <summary>
        /// media information which is path of media file in MEDIA mode or support folder name in SYSTEM mode
        /// </summary>
        public string MediaInfo { get => _config.MediaInfo; set => _config.MediaInfo = value; }

        /// <summary>
        /// Gets or sets a value indicating whether the mode is media.
        /// </summary>
        public bool MediaMode { get; set; }

        #endregion Property
        #endregion Public Property


        #region Public Method

        #region SU3 Revision
        public Dictionary<DataSourceType, string> GetSU3Rev()
        {
            // Builds a new dictionary on each call, so edits to it do not change the stored
            // revisions.
            return new Dictionary<DataSourceType, string>
            {
                { DataSourceType.HDM, HDMRev },
                { DataSourceType.ADDSW, AddSWRev },
                { DataSourceType.PATCH, PatchRev },
                { DataSourceType.SELFUPDATE, SelfUpdateRev },
                { DataSourceType.POLICY, PolicyRev }
            };
        }

        public void SetSU3Rev(DataSourceType rev, string value) 
        { 
            // Types other than the five listed are ignored silently, and the change stays in
            // memory until saved.
            switch(rev)
            {
                case DataSourceType.HDM:
                    HDMRev = value;
                    break;
                case DataSourceType.ADDSW:
                    AddSWRev = value;
                    break;
                case DataSourceType.PATCH:
                    PatchRev = value;
                    break;
                case DataSourceType.POLICY:
                    PolicyRev = value;
                    break;
                case DataSourceType.SELFUPDATE:
                    SelfUpdateRev = value;
                    break;
            }
        }
        #endregion SU3 Revision

        #region Configuration File
        /// <summary>
        /// Write Configuration Data to Configuration File
        /// </summary>
        private void WriteConfigFile()
        {
            string fullPath = Path.Combine(_configDir, _configFile);
            Log.Verbose("Enter ConfigManager::WriteConfigFile");

            // Directory creation runs outside the try block, so a failure here reaches the caller
            // instead of being logged.
            if (Directory.Exists(_configDir) == false)
            {
                Log.Debug("Create directory: " + _configDir);
                Directory.CreateDirectory(_configDir);
            }

            lock (FileLock)
            {
                try
                {
                    // The SysMonMgr config watch is stopped for the write and resumed in finally,
                    // so it resumes even when serialization or the write throws.
                    SysMonMgr.Instance.StopWatchConfig();
                    // Write JObject to Config File
                    JObject fObj = JObject.FromObject(_config);
                    // Removes the "Log" property (Parent is its JProperty) unless _loadLogConfig
                    // is set, so a file that never had a Log section does not gain one.
                    if (_loadLogConfig == false && fObj["Log"] != null)
                    {
                        fObj["Log"].Parent.Remove();
                    }

                    // Overwrites the whole file with indented JSON. The catches below log errors
                    // and swallow them, so callers get no failure signal.
                    File.WriteAllText(fullPath, fObj.ToString());
                }
                catch (JsonException e)
                {
                    Log.Error(e.Message);
                }
                catch (Exception e)
                {
                    Log.Error(e.Message);
                }
                finally
                {
                    SysMonMgr.Instance.ResumeWatchConfig();
                }
            }
            
            Log.Verbose("Leave ConfigManager::WriteConfigFile");
        }

        /// <summary>
        /// Set default Configuration Data and write it to Configuration File
        /// </summary>
        private void SetDefault()
        {
            Log.Verbose("Enter ConfigManager::SetDefault");
            // LastStatGatherTime is not assigned here, so it stays at DateTime.MinValue.
            _config = new SU3Config
            {
                LastUpdateDT = new DateTime(1900, 1, 1),
                LastBootUpTime = new DateTime(1900, 1, 1),
                LastNotifyDT = new DateTime(1900, 1, 1),
                LastAutoUpdateDT = new DateTime(1900, 1, 1),
                LogConfig = new SU3ConfigLog()
            };
            // These in-memory log defaults (trace, 1 MB) override the SU3ConfigLog constructor
            // values. Because _loadLogConfig is not set here, WriteConfigFile leaves them out of
            // the file unless a log setting was loaded or set earlier.
            _config.LogConfig.Level = "trace";
            _config.LogConfig.MaxSize = (1024 * 1024);
            WriteConfigFile();
            Log.Verbose("Leave ConfigManager::SetDefault");
        }

        /// <summary>
        /// Load Configuration Data from Configuration File
        /// </summary>
        private void LoadConfigFile()
        {
            string fullPath = Path.Combine(_configDir, _configFile);
            bool needToSetDefault = false;
            try
            {
                // All three working folders are created first. A creation failure is caught below
                // and leads to defaults.
                if (Directory.Exists(_configDir) == false)
                {
                    Directory.CreateDirectory(_configDir);
                }

                if (Directory.Exists(_metadataDir) == false)
                {
                    Directory.CreateDirectory(_metadataDir);
                }

                if (Directory.Exists(_dataDir) == false)
                {
                    Directory.CreateDirectory(_dataDir);
                }

                // Check file Exists
                if (File.Exists(fullPath) == false)
                {
                    // A missing file is reset to defaults and written out at once. The early
                    // return skips the flag check at the end, so SetDefault runs only once.
                    needToSetDefault = true;
                    Log.Warning("Not exist configuration file, \"" + fullPath + "\"");
                    Log.Verbose("Leave ConfigManager::LoadconfigFile");
                    SetDefault();
                    return;
                }

                string str;
                // The read happens under FileLock so it cannot interleave with WriteConfigFile on
                // another thread.
                lock (FileLock)
                {
                    StreamReader File = new StreamReader(fullPath);
                    // Read Configuration File
                    str = File.ReadToEnd();
                    File.Close();
                }

                // An empty file is treated as invalid and reset to defaults, as is any JSON or IO
                // exception caught below.
                if (str.Length > 0)
                {
                    _config = SU3.CommonInterface.JsonConverter<SU3Config>.Instance.Deserialize(str);
                    if (_config.LogConfig != null)
                    {
                        // A Log object in the file marks the section for keeping, so later writes
                        // preserve it.
                        _loadLogConfig = true;
                    }
                }
                else
                {
                    needToSetDefault = true;
                }
            }
            catch (JsonException e)
            {
                needToSetDefault = true;
                Log.Verbose(e.Message + "\n" + e.StackTrace);
                Log.Warning("Configuration file has invalid information.");
            }
            catch (Exception e)
            {
                needToSetDefault = true;
                Log.Verbose(e.Message + "\n" + e.StackTrace);
                Log.Warning("Cannot load configuration file.");
            }

            if (needToSetDefault)
            {
                // Runs for empty content and for any caught exception. SetDefault overwrites the
                // existing file and discards its unreadable content.
                SetDefault();
            }
        }

        public async void SaveConfigFile()
        {
            // WriteConfigFile runs synchronously before the first await, so the file is written by
            // the time this call returns. Callers cannot wait for the one-second delay because the
            // method returns void.
            WriteConfigFile();
            await Task.Delay(1000);
        }

        public void Reload()
        {
            // Rereads the file into a new SU3Config and discards unsaved in-memory changes.
            LoadConfigFile();
        }

        public string MetaDataPath(string hashCode)
        {
            // For hashCode "abc" this gives <metadata>\abc.CACHE. The folder is created first so
            // the returned path can be written directly.
            Directory.CreateDirectory(this.MetaDataDir);
            return Path.Combine(ConfigManager.Instance.MetaDataDir, hashCode + ".CACHE");
        }

        /// <summary>
        /// The installed db file path.
        /// It is located in the metadata folder and the file name is "InstallList.TEMP"
        /// </summary>
        /// <returns></returns>
        public string InstallListPath()
        {
            Directory.CreateDirectory(this.MetaDataDir);
            // A fixed file name under the current metadata folder, which follows UseMediaDir.
            return Path.Combine(ConfigManager.Instance.MetaDataDir, "InstallList.TEMP");
        }

        /// <summary>
        /// This method changes some path mapping information.
        /// </summary>
        public void UseMediaDir(string baseDir)
        {
            // Only the config file name changes; the file is still read from the fixed config
            // directory. Reload then replaces all settings from that file and creates defaults if
            // it is absent.
            _configFile = "SU3Media.cfg";
            _dataDir = Path.Combine(baseDir, "data");
            _metadataDir = Path.Combine(baseDir, "metadata");
            Reload();
        }

        public string InstallInfoDB
        {
            get
            {
                // Creates the metadata folder if needed before returning the database path inside
                // it.
                if (Directory.Exists(MetaDataDir) == false)
                {
                    Directory.CreateDirectory(MetaDataDir);
                }
                return Path.Combine(MetaDataDir, "InstallInfo.db");
            }
        }

        public bool ModifyServiceConfig(string type, string key, object value)
        {
            try
            {
                // Returns false when the service file is missing or empty, deserializes to null,
                // or when any step throws. That includes a non-numeric DELAY or RETRY value that
                // makes int.Parse fail.
                string fullPath = Path.Combine(_configDir, _serviceConfigFile);

                if (!File.Exists(fullPath))
                {
                    return false;
                }

                string str;
                lock (FileLock)
                {
                    // Read Configuration File
                    StreamReader File = new StreamReader(fullPath);
                    str = File.ReadToEnd();
                    File.Close();
                }

                if (str.Length > 0)
                {
                    _serviceConfig = SU3.CommonInterface.JsonConverter<SU3Service>.Instance.Deserialize(str);
                    if (_serviceConfig == null)
                    {
                        return false;
                    }

                    // The type and key are compared case-insensitively. Unknown keys or types
                    // leave the settings unchanged, but the file is still rewritten below.
                    if (type.ToUpper() == "ENGINE")
                    {
                        SU3ServiceConfig config = _serviceConfig.Engine;
                        switch(key.ToUpper())
                        {
                            case "STARTUPTYPE":
                                config.StartUpType = value.ToString();
                                break;

                            case "DELAY":
                                config.Delay = int.Parse(value.ToString());
                                break;

                            case "TERMINATED":
                                // Only the text "true", in any letter case, sets Terminated; "yes"
                                // or "1" store false.
                                config.Terminated = (value.ToString().ToUpper() == "TRUE");
                                break;

                            case "RETRY":
                                config.Retry = int.Parse(value.ToString());
                                break;
                            default:
                                break;
                        }
                    }
                    else if (type.ToUpper() == "LOG")
                    {
                        SU3ServiceConfigLog config = _serviceConfig.Log;
                    }
                    // If Update Config
                    WriteServiceConfigFile();
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Verbose(e.Message + "\n" + e.StackTrace);
                Log.Warning("ModifyServiceConfig Error");
                return false;
            }
            // True means the file was read and the edit applied. A failed write inside
            // WriteServiceConfigFile is only logged, so it still yields true.
            return true;
        }

        private void WriteServiceConfigFile()
        {
            string fullPath = Path.Combine(_configDir, _serviceConfigFile);

            try
            {
                // Write JObject to Config File
                JObject fObj = JObject.FromObject(_serviceConfig);
                // Overwrites the service file with indented JSON of the deserialized object, so
                // JSON fields with no matching property are dropped.
                File.WriteAllText(fullPath, fObj.ToString());
            }
            catch (JsonException e)
            {
                Log.Error(e.Message);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
            }
        }
        #endregion Configuration File
        #endregion Public Method

        #region Constructor


        private ConfigManager()
        {
            // Because loading happens in the constructor, the first Instance access does file IO
            // and may write a default file.
            LoadConfigFile();
        }
        #endregion Constructor

        public static ConfigManager Instance
        {
            get
            {
                // Double-checked locking: the outer check avoids taking _sync after creation, and
                // the inner check stops two threads that both saw null from each constructing an
                // instance.
                if (_instance == null)
                {
                    lock (_sync)
                    {
                        if (_instance == null)
                        {
                            _instance = new ConfigManager();
                        }
                    }
                }

                return _instance;
            }
        }
    }
}
