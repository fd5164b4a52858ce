/*
 * Watches the Windows INF folder and raises NeedToUpdate when its INF files change. Start queues
 * Run on a pool thread. Run first compares each INF file's last write time with the list kept in
 * SysInfoDB, raising the event and saving the list on any difference, then turns on a file
 * watcher. Watcher handlers update the list and raise the event, and every handler also signals
 * the AutoResetEvent the loop waits on. Stop clears the running flag and signals, so the loop ends
 * and the watcher stops raising events.
 */
using iTuner;
using EngineLib.SysMon;
using SU3.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace SU3.SysMon
{
    class SysInfMon
    {
        public event Action NeedToUpdate;

        /// <summary>
        /// The first scan looks through all subdirectories of this folder.
        /// </summary>
        private readonly static string MonPath =  @"C:\Windows\INF";

        private bool _isRunning = false;
        /// <summary>
        /// Created with the instance. Initialize sets its path and handlers, and StopMonitor only
        /// disables its events.
        /// </summary>
        private FileSystemWatcher _watcher = new FileSystemWatcher();

        private AutoResetEvent _wait = new AutoResetEvent(false);

        public SysInfMon() { }

        public void Start()
        {
            _isRunning = true;
            MsgWnd msgWindow = new MsgWnd();
            ThreadPool.QueueUserWorkItem(Run);
        }

        public void Stop()
        {
            _isRunning = false;
            _wait.Set();
        }

        private void Run(object param)
        {
            // A failed first scan is only logged and the loop still runs. If the folder path is
            // rejected, no watcher events come and only Stop wakes the loop.
            if (!Initialize())
            {
                Serilog.Log.Error("Cannot initialize INF monitor.");
            }

            // The loop itself only waits; the work happens in the watcher handlers, which each Set
            // the event.
            while (_isRunning && _wait.WaitOne())
            {
                System.Threading.Thread.Sleep(10);
            }

            // Disables events only; the handlers stay attached to the watcher.
            StopMonitor();
        }

        private void StopMonitor()
        {
            _watcher.EnableRaisingEvents = false;
        }

        private bool Initialize()
        {
            bool result = false;

            try
            {
                // The event fires and the list is saved only when the first scan found a
                // difference.
                if(UpdateSysInfo())
                {
                    NeedToUpdate?.Invoke();
                    SysInfoDB.Instance.Save();
                }
                result = true;
            }
            catch (Exception c)
            {
                Serilog.Log.Error("Cannot update INF information.");
                string currentMethod = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string currentMethod2 = MethodBase.GetCurrentMethod().Name;
                Serilog.Log.Error(currentMethod + ">" + currentMethod2 + " : " + c.Message);

                Serilog.Log.Verbose(c.StackTrace);
                result = false;
            }

            // The watcher is set up even if the first scan failed, so later changes are still
            // seen. Without the INF folder there is nothing to watch.
            try
            {
                _watcher.Path = MonPath;
            }
            catch (ArgumentException)
            {
                return false;
            }
            _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

            _watcher.Changed += new FileSystemEventHandler(OnChanged);
            _watcher.Created += new FileSystemEventHandler(OnChanged);
            _watcher.Deleted += new FileSystemEventHandler(OnChanged);
            _watcher.Renamed += new RenamedEventHandler(OnRenamed);
            _watcher.EnableRaisingEvents = true;

            Serilog.Log.Information("INF monitor initialized.");

            return result;
        }

        private bool UpdateSysInfo()
        {
            bool isDiff = false;
            DirectoryInfo dInfo = new DirectoryInfo(MonPath);
            // Entries are keyed by file name alone, so files with the same name in different
            // subfolders share one entry.
            FileInfo[] fInfos = dInfo.GetFiles("*.inf", SearchOption.AllDirectories);

            foreach (FileInfo fInfo in fInfos)
            {
                // A name not yet in the list is added with its current write time and counts as a
                // difference.
                if (!SysInfoDB.Instance.InfList.ContainsKey(fInfo.Name))
                {
                    SysInfoDB.Instance.InfList.AddOrUpdate(fInfo.Name, fInfo.LastWriteTime, (k, v) => v);
                    isDiff = true;
                }
                else if (Math.Abs(SysInfoDB.Instance.InfList[fInfo.Name].Subtract(fInfo.LastWriteTime).TotalSeconds) > 5)
                {
                    // A file written more than five seconds from the stored time, later or
                    // earlier, is a change; the stored time becomes the file's.
                    SysInfoDB.Instance.InfList.AddOrUpdate(fInfo.Name, fInfo.LastWriteTime, (k, v) => fInfo.LastWriteTime);
                    // For example, a stored time 3 seconds off the file's time is left alone,
                    // while one 12 seconds off in either direction counts as a difference.
                    isDiff = true;
                }
            }

            // The second pass removes names no longer found on disk. Each removal counts as a
            // difference.
            foreach (KeyValuePair<string, DateTime> inf in SysInfoDB.Instance.InfList)
            {
                if (!fInfos.Any(f => inf.Key == f.Name))
                {
                    DateTime tmp;
                    SysInfoDB.Instance.InfList.TryRemove(inf.Key, out tmp);
                    isDiff = true;
                }
                else
                {
                    DateTime curHW = inf.Value;
                    FileInfo curFI = fInfos.First(f => inf.Key == f.Name);

                    // Only a stored time later than the file's is tested here. For example, a
                    // stored time 10 seconds after the file's gives 10, which is more than 5.
                    if (curHW.Subtract(curFI.LastWriteTime).TotalSeconds > 5)
                    {
                        SysInfoDB.Instance.InfList.AddOrUpdate(curFI.Name, curFI.LastWriteTime, (k, v) => v);
                        isDiff = true;
                    }
                }
            }

            Serilog.Log.Information("Gathering INF information.");
            return isDiff;
        }

        private void OnChanged(object s, FileSystemEventArgs e)
        {
            FileInfo fInfo = new FileInfo(e.FullPath);
            // Only files ending in .INF, in any letter case, touch the list and raise the event,
            // but every event still wakes the loop.
            if (fInfo.Extension.ToUpper() == ".INF")
            {
                // For an existing name the update factory keeps the stored time, so here only new
                // names get their time recorded.
                SysInfoDB.Instance.InfList.AddOrUpdate(fInfo.Name, fInfo.LastWriteTime, (k, v) => v);
                NeedToUpdate?.Invoke();
            }
            _wait.Set();
        }

        private void OnRenamed(object s, RenamedEventArgs e)
        {
            FileInfo fInfo = new FileInfo(e.FullPath);
            // Uses the new path; the entry for the old name is not removed here.
            if (fInfo.Extension.ToUpper() == ".INF")
            {
                SysInfoDB.Instance.InfList.AddOrUpdate(fInfo.Name, fInfo.LastWriteTime, (k, v) => v);
                NeedToUpdate?.Invoke();
            }
            _wait.Set();
        }
    }
}
