/*
 * Turns install results into history records and saves history and action-log lists as JSON files.
 * SetResultCode fills a record's result code and error detail from an item's status, verify result
 * and condition result. The write and read methods all take one static mutex, so within the
 * process only one of them touches the files at a time. History writes keep the previous file as a
 * backup and restore it when writing the new one fails. Reads give an empty list when reading or
 * parsing throws.
 */
using SU3.CommonInterface;
using SU3.Data;
using SU3.Install;
using SU3.Utils.Handlers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Reflection;
using Serilog;
using SU3.Information;

namespace SU3.Utils.Handlers
{
    class HistoryHandler
    {
        #region member

        /// <summary>
        /// Unnamed, so it orders threads of this process only, not other processes.
        /// </summary>
        private static Mutex FileMutex = new Mutex(false);

        /// <summary>
        /// Action 처리 후 결과코드 설정
        /// </summary>
        /// <param name="item"></param>
        /// <param name="history"></param>
        public void SetResultCode(InstallItem item, ItemWorkHistory history)
        {
            // Checked first, so a cancelled item gets its code whatever its verify or condition
            // result is.
            if (item.Status == InstallStatus.Cancel)
            {
                history.RESULTCODE = "-36";
            }
            else if (item.CR == ConditionResult.UNKNOWN)
            {
                // With an unknown condition the code comes from the verify result. A verify result
                // not listed leaves the code unchanged.
                if (item.VR == VerifyResult.CURRENT_VERSION_INSTALLED)
                    history.RESULTCODE = "1";

                else if (item.VR == VerifyResult.LOWER_VERSION_INSTALLED)
                    history.RESULTCODE = "-101";

                else if (item.VR == VerifyResult.UPPER_VERSION_INSTALLED)
                    history.RESULTCODE = "-102";

                else if (item.VR == VerifyResult.NOT_INSTALLED)
                    history.RESULTCODE = "-100";

            }
            else if (item.CR == ConditionResult.CONDITION_AVAILABLE)
            {
                // Each pass assigns rather than appends, so the detail ends as the last
                // condition's debug string, followed by a comma and the item's current version.
                foreach (ProcInfo sa in DataSourceManager.Instance.AllItems.FirstOrDefault(i => i.Guid == item.Guid).ProcCondition)
                    history.ERRORDETAIL = sa.DebugString();
                history.ERRORDETAIL += ", " + DataSourceManager.Instance.AllItems.FirstOrDefault(i => i.Guid == item.Guid).CurrentVersion;
                history.RESULTCODE = "-101";
            }
            else if (item.CR == ConditionResult.CONDITION_ALREADY_DONE)
            {
                history.RESULTCODE = "1";
            }

            // Checked after the chain, so for an item in error it replaces the code set above with
            // the item's percentage as text; for example, 40 becomes "40".
            if (item.Status == InstallStatus.Error)
            {
                // The detail ends as the last condition's debug string plus the current version.
                // With no conditions, any earlier detail stays in place.
                foreach (ProcInfo sa in DataSourceManager.Instance.AllItems.FirstOrDefault(i => i.Guid == item.Guid).ProcCondition)
                {
                    history.ERRORDETAIL = sa.DebugString();
                    history.ERRORDETAIL += ", " + DataSourceManager.Instance.AllItems.FirstOrDefault(i => i.Guid == item.Guid).CurrentVersion;
                }
                history.RESULTCODE = item.Percentage.ToString();
            }
        }
        /// <summary>
        /// Overwrites the whole action log file with the serialized list. A failed write is logged
        /// and gives false.
        /// </summary>
        public bool WriteActionLogOnFile(List<ItemWorkHistory> actionLog)
        {
            bool result = true;

            // For Multithread.
            if (FileMutex.WaitOne() == false)
            {
                return false;
            }

            // Unlike history writes, the action log keeps no backup.
            FileInfo tmpLogFileInfo = new FileInfo(ConfigManager.Instance.LocalTempActionLogFile);

            try
            {
                using (StreamWriter sw = new StreamWriter(tmpLogFileInfo.FullName))
                {
                    sw.Write(JsonConverter<List<ItemWorkHistory>>.Instance.Serialize(actionLog));
                }
            }
            catch (Exception e)
            {
                result = false;
                string currentMethod = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string currentMethod2 = MethodBase.GetCurrentMethod().Name;
                Log.Error(currentMethod + ">" + currentMethod2 + " : " + e.Message);
                Log.Verbose(e.StackTrace);
            }

            FileMutex.ReleaseMutex();
            return result;
        }

        /// <summary>
        /// History List를 파일에 저장
        /// </summary>
        /// <param name="history"></param>
        /// <returns></returns>
        public bool WriteHistoryOnFile(List<ItemWorkHistory> history)
        {
            bool result = true;

            // For Multithread.
            if (FileMutex.WaitOne() == false)
            {
                return false;
            }

            try
            {
                FileInfo tmpHistoryFileInfo = new FileInfo(ConfigManager.Instance.LocalTempHistoryFile);
                FileInfo tmpHistoryFileInfoBackup = new FileInfo(ConfigManager.Instance.LocalTempHistoryFileBackup);


                // On a first write this only makes sure the folder exists. Later writes first move
                // the current file to the backup name, deleting an older backup because File.Move
                // fails when the target exists.
                if (!tmpHistoryFileInfo.Exists)
                {
                    if (!tmpHistoryFileInfo.Directory.Exists)
                    {
                        tmpHistoryFileInfo.Directory.Create();
                    }
                }
                else
                {
                    if (File.Exists(tmpHistoryFileInfoBackup.FullName))
                    {
                        File.Delete(tmpHistoryFileInfoBackup.FullName);
                    }
                    File.Move(tmpHistoryFileInfo.FullName, tmpHistoryFileInfoBackup.FullName);
                }

                try
                {
                    // Written only after the move, so the backup holds the last saved list while
                    // the new file is written.
                    using (StreamWriter sw = new StreamWriter(tmpHistoryFileInfo.FullName))
                    {
                        sw.Write(JsonConverter<List<ItemWorkHistory>>.Instance.Serialize(history));
                    }
                }
                catch (Exception e)
                {
                    //Rollback
                    if (File.Exists(tmpHistoryFileInfo.FullName))
                    {
                        File.Delete(tmpHistoryFileInfo.FullName);
                    }
                    // After the partial file is deleted, moving the backup back restores the
                    // previous list under the main name. On a first write there is no backup, so
                    // no file remains.
                    if (File.Exists(tmpHistoryFileInfoBackup.FullName))
                    {
                        File.Move(tmpHistoryFileInfoBackup.FullName, tmpHistoryFileInfo.FullName);
                    }

                    result = false;
                    string currentMethod = MethodBase.GetCurrentMethod().ReflectedType.Name;
                    string currentMethod2 = MethodBase.GetCurrentMethod().Name;
                    Log.Error(currentMethod + ">" + currentMethod2 + " : " + e.Message);
                    Log.Verbose(e.StackTrace);
                }
            }
            finally
            {
                // Released also when the backup or the rollback throws, so other writers go on.
                FileMutex.ReleaseMutex();
            }
            return result;
        }

        /// <summary>
        /// Runs synchronously under the mutex and returns the parsed action log, or an empty list
        /// when the file is missing, unreadable or not valid JSON.
        /// </summary>
        public List<ItemWorkHistory> ReadActionLogFromFileAsync()
        {
            // For Multithread.
            List<ItemWorkHistory> items = null;

            if (FileMutex.WaitOne() == false)
            {
                return new List<ItemWorkHistory>();
            }

            try
            {
                using (TextReader tr = new StreamReader(ConfigManager.Instance.LocalTempActionLogFile))
                {
                    items = JsonConverter<List<ItemWorkHistory>>.Instance.Deserialize(tr.ReadToEnd());
                    tr.Close();
                }
            }
            catch (Exception)
            {
                items = new List<ItemWorkHistory>();
            }

            FileMutex.ReleaseMutex();
            return items;
        }

        /// <summary>
        /// 파일로부터 History를 읽어옴
        /// </summary>
        /// <returns></returns>
        public List<ItemWorkHistory> ReadHistoryFromFileAsync()
        {
            // For Multithread.
            List<ItemWorkHistory> items = null;

            if (FileMutex.WaitOne() == false)
            {
                return new List<ItemWorkHistory>();
            }

            try
            {
                // Reads only the main history file; the backup is never consulted, so a missing
                // main file gives an empty list.
                using (TextReader tr = new StreamReader(ConfigManager.Instance.LocalTempHistoryFile))
                {
                    items = JsonConverter<List<ItemWorkHistory>>.Instance.Deserialize(tr.ReadToEnd());
                    tr.Close();
                }
            }
            catch (Exception)
            {
                items = new List<ItemWorkHistory>();
            }
            FileMutex.ReleaseMutex();
            return items;
        }

        /// <summary>
        /// Does the same read for any given path. A null, missing or unparsable path gives an empty
        /// list, since every exception is caught.
        /// </summary>
        public List<ItemWorkHistory> ReadHistoryFromFile(string path)
        {
            // For Multithread.
            List<ItemWorkHistory> items = null;

            if (FileMutex.WaitOne() == false)
            {
                return new List<ItemWorkHistory>();
            }

            try
            {
                using (TextReader tr = new StreamReader(path))
                {
                    items = JsonConverter<List<ItemWorkHistory>>.Instance.Deserialize(tr.ReadToEnd());
                }
            }
            catch (Exception)
            {
                items = new List<ItemWorkHistory>();
            }
            FileMutex.ReleaseMutex();
            return items;
        }

        /// <summary>
        /// 문자열로 변경
        /// </summary>
        /// <param name="historyItems"></param>
        /// <returns></returns>
        private string ConvertToString(IEnumerable<ItemWorkHistory> historyItems)
        {
            // Joins each record's ToString with no separator; an empty sequence gives an empty
            // string.
            StringBuilder stringBuilder = new StringBuilder();
            foreach (ItemWorkHistory items in historyItems)
            {
                stringBuilder.Append(items.ToString());
            }

            return stringBuilder.ToString();
        }
        #endregion
    }
}
