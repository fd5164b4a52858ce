/*
 * Decides on a pool thread when an update is needed and raises NeedToUpdate. Run checks once at
 * start, then starts a watcher on the configuration file and loops, waking each time the watcher's
 * handler or Stop signals the shared AutoResetEvent. Each wake re-reads the configuration and
 * compares stored revisions with those the data source manager holds, unless media mode is set.
 * Stop clears the running flag before signalling, so the loop ends. StopWatchConfig drops the
 * watcher and ResumeWatchConfig recreates it.
 */
using SU3;
using SU3.Data;
using SU3.Information;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Threading;

namespace SU3.SysMon
{
    class ORCASvrMon
    {
        /// <summary>
        /// Raised only from Run, so handlers run on the pool thread rather than on the caller of
        /// Start.
        /// </summary>
        public event Action NeedToUpdate;

        private bool _isRunning = false;
        private FileSystemWatcher _watcher;

        /// <summary>
        /// Auto-reset, so each Set wakes the loop once, and several Sets made before the wait merge
        /// into a single wake.
        /// </summary>
        private AutoResetEvent _wait = new AutoResetEvent(false);

        public ORCASvrMon() { }

        public void Start()
        {
            _isRunning = true;
            ThreadPool.QueueUserWorkItem(Run);
        }

        public void Stop()
        {
            _isRunning = false;
            // Set after clearing the flag, so a waiting loop wakes, sees the flag false and leaves
            // without another check.
            _wait.Set();
        }

        public void StopWatchConfig()
        {
            if(_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }
        }

        public void ResumeWatchConfig()
        {
            if(_watcher == null)
            {
                // Recreates the watcher only after StopWatchConfig has removed it, so repeated
                // calls do not create a second watcher.
                MonitorConfig();
            }
        }

        private void Run(object param)
        {

            // The first check runs before any watcher exists, so an update can be raised at start
            // without any file change.
            if (!ConfigManager.Instance.MediaMode && CheckORCAStatus())
            {
                NeedToUpdate?.Invoke();
            }

            MonitorConfig();

            // WaitOne has no timeout, so later checks run only after a configuration change or
            // Stop.
            while (_isRunning && _wait.WaitOne())
            {
                if (_isRunning && !ConfigManager.Instance.MediaMode && CheckORCAStatus())
                {
                    NeedToUpdate?.Invoke();
                }

                System.Threading.Thread.Sleep(10);
            }

            // StopWatchConfig may have released the watcher already.
            if (_watcher != null)
                _watcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// Object Directory 내 Media옵션 미사용 시 Object가 갱신되었는지 확인
        /// </summary>
        /// <returns></returns>
        private bool CheckORCAStatus()
        {
            bool result = false;

            // Reloads configuration and system information on every check, so the comparison uses
            // the current file contents rather than values loaded at start.
            ConfigManager.Instance.Reload();
            SystemInformation.Instance.Init("Quavilor Update 3 User Mode Worker");

            // 하루 1회는 강제로 확인 및 다운로드
            if (DateTime.Now.Subtract(ConfigManager.Instance.LastUpdateDT).TotalDays >= 1)
            {
                // For example, a last update one day and one hour ago gives about 1.04 days, so
                // this returns true before any revision is compared.
                return true;
            }

            // Test mode set to Y, in any letter case, also forces an update.
            if(!string.IsNullOrEmpty(ConfigManager.Instance.TestMode) && ConfigManager.Instance.TestMode.ToUpper() == "Y")
            {
                return true;
            }

            Dictionary<DataSourceType, string> info = DataSourceManager.Instance.modelRev;
            // With no revision data from the data source manager, no update is requested.
            if (info == null) return false;

            // The first source type whose revision differs from the stored one ends the loop with
            // true. Source types other than the four listed are ignored.
            foreach (KeyValuePair<DataSourceType, string> kv in info)
            {
                switch (kv.Key)
                {
                    case DataSourceType.HDM:
                        if (kv.Value != ConfigManager.Instance.HDMRev) result = true;
                        break;
                    case DataSourceType.ADDSW:
                        if (kv.Value != ConfigManager.Instance.AddSWRev) result = true;
                        break;
                    case DataSourceType.PATCH:
                        if (kv.Value != ConfigManager.Instance.PatchRev) result = true;
                        break;
                    case DataSourceType.POLICY:
                        if (kv.Value != ConfigManager.Instance.PolicyRev) result = true;
                        break;
                }
                if (result)
                    break;
            }
            return result;
        }

        /// <summary>
        /// 넷웤 네비게이터에서 Config 파일 변경 감지
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        private void MonitorConfig()
        {
            _watcher = new FileSystemWatcher();

            // Only this file name in the configuration directory is watched, for last-write and
            // last-access changes.
            _watcher.Path = ConfigManager.Instance.ConfigDir;
            _watcher.Filter = ConfigManager.Instance.ConfigFile;

            _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            _watcher.Changed += new FileSystemEventHandler(OnConfigChanged);
            _watcher.EnableRaisingEvents = true;
        }

        private async void OnConfigChanged(object source, FileSystemEventArgs e)
        {
            try
            {
                if (File.Exists(ConfigManager.Instance.ConfigFilePath))
                {
                    // Only signals here; the revision check itself runs on the loop thread, not on
                    // the watcher's thread.
                    _wait.Set();
                }
                else
                {
                    // A change reported while the file is missing is logged and does not wake the
                    // loop.
                    Serilog.Log.Warning("Configuration file does not exist.");
                }

            }
            catch (Exception c)
            {
                string currentMethod = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string currentMethod2 = MethodBase.GetCurrentMethod().Name;
                Serilog.Log.Warning(currentMethod + ">" + currentMethod2 + " : " + c.Message);

                Serilog.Log.Verbose(c.StackTrace);
            }

        }
    }
}
