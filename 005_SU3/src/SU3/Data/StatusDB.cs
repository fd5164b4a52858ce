/*
 * Keeps a persistent record of install jobs in a JSON file whose path comes from ConfigManager,
 * with one entry per id holding its CIS, revision, stage, status and command sequence. The single
 * InstallStatusDB instance loads the file once, when it is first requested, and from then on works
 * on the in-memory list. Every method that changes an entry rewrites the whole file through
 * WriteFile straight away. Stage and status are stored as the names of InstallStage and
 * InstallStatus values and parsed back by the getters, which fall back to End, Done or
 * int.MaxValue for unknown ids. ClearCompleted drops finished entries and, once none remain,
 * deletes a scheduled task.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SU3.CommonInterface;
using SU3.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SU3.Data
{
    /// <summary>
    /// Data Saved like this
    /// [
    ///     "id" : "id0",
    ///     "cis" : "PCELFF",
    ///     "rev" : "101"
    ///     "stage" : "setup",
    ///     "status" : "downloading",
    ///     "cmdSeq" : 0
    /// ]
    /// </summary>
    /// 
    public class InstallStatusDB
    {
        /// <summary>
        /// Loaded once in the constructor and never replaced afterwards. Its Data list is never
        /// null after construction, because every path through the constructor ends with a list.
        /// </summary>
        private InstInfoDB _db;
        /// <summary>
        /// Shared by singleton creation and by WriteFile, so a file write never overlaps the first
        /// creation or another write.
        /// </summary>
        private static object _lock = new object();

        #region singleton
        private static InstallStatusDB _inst = null;
        private InstallStatusDB()
        {
            // Errors while loading are only logged, and the store then starts empty.
            try
            {
                string json = "";
                // A missing file leaves json empty, which leads to a fresh empty store below
                // rather than an error.
                if (File.Exists(ConfigManager.Instance.InstallInfoDB))
                {
                    using (StreamReader r = new StreamReader(ConfigManager.Instance.InstallInfoDB))
                    {
                        json = r.ReadToEnd();
                        r.Close();
                    }
                }
                if (!String.IsNullOrEmpty(json))
                {
                    _db = SU3.CommonInterface.JsonConverter<InstInfoDB>.Instance.Deserialize(json);
                }

                // Covers both an empty file and JSON that deserializes to null. Nothing is written
                // back to disk until the first change.
                if (String.IsNullOrEmpty(json) || _db == null)
                {
                    _db = new InstInfoDB();
                    _db.Data = new List<InstInfo>();
                }
            }
            catch (Exception e)
            {
                var className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                var methodName = MethodBase.GetCurrentMethod().Name;
                Serilog.Log.Error(className + ">" + methodName + " : " + e.Message);
                Serilog.Log.Verbose(e.StackTrace);
                // A file that cannot be read or parsed starts an empty store too.
                _db = new InstInfoDB();
                _db.Data = new List<InstInfo>();
            }
        }
        public static InstallStatusDB Instance
        {
            get
            {
                // The outer test skips the lock once the instance exists. The inner test stops a
                // second construction when two threads pass the outer test together.
                if (_inst == null)
                {
                    lock (_lock)
                    {
                        if (_inst == null)
                        {
                            _inst = new InstallStatusDB();
                        }
                    }
                }
                return _inst;
            }
        }
        #endregion

        /// <summary>
        /// Works as an upsert. An existing id is updated in place through SetItem; otherwise a new
        /// entry with CmdSeq 0 is appended. Either way the file is rewritten once.
        /// </summary>
        public void AddItem(string id, string cis, string rev, InstallStage stage, InstallStatus status)
        {
            if (_db.Data.Any(d => d.Id == id))
            {
                SetItem(id, cis, rev, stage, status);
                return;
            }
            _db.Data.Add(new InstInfo() { Id = id, CIS = cis, Rev = rev, Stage = stage.ToString(), Status = status.ToString() });
            WriteFile();
        }

        /// <summary>
        /// Unknown ids are ignored silently and cause no write. SetInstallStage, SetInstallStatus,
        /// SetCmdSeq and RemoveItem follow the same rule, and each changes only its own field.
        /// </summary>
        public void SetItem(string id, string cis, string rev, InstallStage stage, InstallStatus status)
        {
            if (_db.Data.Any(d => d.Id == id))
            {
                InstInfo item = _db.Data.First(i => i.Id == id);
                item.CIS = cis;
                item.Rev = rev;
                item.Stage = stage.ToString();
                item.Status = status.ToString();
                WriteFile();
            }
        }

        public void SetInstallStage(string id, InstallStage stage)
        {
            if (_db.Data.Any(d => d.Id == id))
            {
                InstInfo item = _db.Data.First(i => i.Id == id);
                item.Stage = stage.ToString();
                WriteFile();
            }
        }

        public void SetInstallStatus(string id, InstallStatus status)
        {
            if (_db.Data.Any(d => d.Id == id))
            {
                InstInfo item = _db.Data.First(i => i.Id == id);
                item.Status = status.ToString();
                WriteFile();
            }
        }

        public void SetCmdSeq(string id, int seq)
        {
            if (_db.Data.Any(d => d.Id == id))
            {
                InstInfo item = _db.Data.First(i => i.Id == id);
                item.CmdSeq = seq;
                WriteFile();
            }
        }

        public void RemoveItem(string id)
        {
            if (_db.Data.Any(d => d.Id == id))
            {
                InstInfo item = _db.Data.First(i => i.Id == id);
                _db.Data.Remove(item);
                WriteFile();
            }
        }

        /// <summary>
        /// Counts every entry, finished or not, until ClearCompleted removes the finished ones.
        /// </summary>
        public int CountRemainJobs()
        {
            return _db.Data.Count;
        }

        /// <summary>
        /// Returns the live list, not a copy. Changes a caller makes show up in the store, but they
        /// reach the file only when some later method calls WriteFile.
        /// </summary>
        public List<InstInfo> GetAllItemStatus()
        {
            return _db.Data;
        }

        public InstallStage GetItemInstallStage(string id)
        {
            InstallStage stage = default(InstallStage);
            // Any is evaluated first, so First never runs on a missing id. A stored name that no
            // longer matches an InstallStage value also falls back to End, just like a missing id.
            var found = _db.Data.Any(d => d.Id == id) && Enum.TryParse(_db.Data.First(i => i.Id == id).Stage, out stage);
            if (found)
                return stage;
            else
                return InstallStage.End;
        }

        public InstallStatus GetItemInstallStatus(string id)
        {
            InstallStatus status = default(InstallStatus);
            var found = _db.Data.Any(d => d.Id == id) && Enum.TryParse(_db.Data.First(i => i.Id == id).Status, out status);
            if (found)
                return status;
            else
                return InstallStatus.Done;
        }

        /// <summary>
        /// An unknown id yields int.MaxValue, the largest possible sequence, whereas a newly added
        /// entry holds 0.
        /// </summary>
        public int GetItemInstallSeq(string id)
        {
            if (_db.Data.Any(d => d.Id == id))
            {
                InstInfo item = _db.Data.First(i => i.Id == id);
                return item.CmdSeq;
            }
            return int.MaxValue;
        }

        public void ClearCompleted()
        {
            if (_db == null || _db.Data == null)
                return;
            List<InstInfo> toRemoveList = new List<InstInfo>();
            // Selects entries whose stage is End and whose status is Done or Error; entries at any
            // other stage stay, even when failed. The matches are copied to a separate list first
            // because RemoveItem changes _db.Data, which cannot be modified while it is being
            // enumerated.
            toRemoveList.AddRange(_db.Data.Where(i => ((i.Stage == InstallStage.End.ToString()) ||
            (i.Stage == InstallStage.End.ToString())) && (
            (i.Status == InstallStatus.Done.ToString())
            || (i.Status == InstallStatus.Error.ToString())
            || (i.Status == InstallStatus.Error.ToString()))));

            foreach (var item in toRemoveList)
            {
                Serilog.Log.Verbose(String.Format("RemoveItem → {0}. Stage : {1}, Status : {2}", item.CIS + item.Rev, item.Stage, item.Status));
                // Each removal rewrites the file, so clearing N finished entries causes N writes.
                RemoveItem(item.Id);
            }
            try
            {
                // The scheduled task is deleted only when the store is empty and SystemInformation
                // reports a task scheduler. Any exception here, for example from a task that does
                // not exist, is swallowed so that clearing still completes.
                if (!_db.Data.Any() && SU3.Information.SystemInformation.HasTaskScheduler)
                {
                    using (var taskService = new Microsoft.Win32.TaskScheduler.TaskService())
                    {
                        taskService.RootFolder.DeleteTask(@"\Quavilor\QuavilorUpdate\MediaLauncher", true);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Serializes the whole store as one JSON object and replaces the file. A failed write is
        /// only logged, so memory and file can differ until the next successful write.
        /// </summary>
        private void WriteFile()
        {
            lock (_lock)
            {
                try
                {
                    File.WriteAllText(ConfigManager.Instance.InstallInfoDB, JObject.FromObject(_db).ToString());
                }
                catch (Exception e)
                {
                    var className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                    var methodName = MethodBase.GetCurrentMethod().Name;
                    Serilog.Log.Error(className + ">" + methodName + " : " + e.Message);
                    Serilog.Log.Verbose(e.StackTrace);
                }
            }
        }
    }

    /// <summary>
    /// Root of the file: an object whose "data" property holds the entry list. OptIn means only
    /// members marked with JsonProperty are serialized.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class InstInfoDB
    {
        [JsonProperty("data")]
        public List<InstInfo> Data { get; set; }
    }

    /// <summary>
    /// One job entry. Stage and Status hold enum names as strings, so renaming an InstallStage or
    /// InstallStatus value makes older files fall back to the getters' defaults.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class InstInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("cis")]
        public string CIS { get; set; }

        [JsonProperty("rev")]
        public string Rev { get; set; }

        [JsonProperty("stage")]
        public string Stage { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("cmdSeq")]
        public int CmdSeq { get; set; }
    }
}
