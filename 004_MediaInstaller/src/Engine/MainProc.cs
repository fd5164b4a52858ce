/*
 * Runs the engine in the background: RunAsync queues Work on the thread pool. Work starts the
 * system monitor, copies one user's proxy connection settings to the default profile, and starts
 * the engine scenario. It then polls every 100 ms until Stop clears the running flag, and finally
 * stops the monitor. The single MainProc instance is shared through Instance, and the running flag
 * is the state that Stop and the work loop share. Main catches and logs any exception, so a
 * failure there still leaves the loop and monitor running until Stop.
 */
using System;
using System.IO;
using System.Threading;
using MediaInstaller.Engine.Scenario;
using Microsoft.Win32;
using Serilog;
using SU3;
using SU3.IPCWork;
using SU3.SysMon;
namespace MediaInstaller.Engine
{
    class MainProc
    {
        MainProc() { }
        private static object _lock = new object();

        private static MainProc _inst = null;
        /// <summary>
        /// Double-checked lock: the outer null test skips locking once the instance exists, and the
        /// inner test stops two threads that both saw null from creating two instances.
        /// </summary>
        public static MainProc Instance
        {
            get
            {
                if (_inst == null)
                {
                    lock (_lock)
                    {
                        if (_inst == null)
                        {
                            _inst = new MainProc();
                        }
                    }
                }
                return _inst;
            }
        }

        private bool _isRunning = false;
        public void Stop()
        {
            _isRunning = false;
        }

        public void RunAsync()
        {
            DirectoryInfo assemblyDirInfo = new DirectoryInfo(App.AssemblyDirectory);

            // Set before queuing so the loop in Work cannot read false and exit before the flag is
            // raised.
            _isRunning = true;
            ThreadPool.QueueUserWorkItem(Work);
        }

        private System.Threading.Timer _timer;
        /// <summary>
        /// The continuation after the await, including the polling loop, holds a pool thread until
        /// Stop is called.
        /// </summary>
        private async void Work(object param)
        {
            await SysMonMgr.Instance.Start();

            Main();

            while (_isRunning)
            {
                Thread.Sleep(100);
            }
            SysMonMgr.Instance.Stop();
        }

        private void Main()
        {
            try
            {
                // Runs before the scenario starts, so the engine sees the copied proxy settings
                // from its first request.
                ApplySystemProxy();

                EngineScenario.Instance.StartAsync();
            }
            catch (Exception ex)
            {
                var className = System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name;
                var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                Log.Error(className + ">" + methodName + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
            }
        }

        private void ApplySystemProxy()
        {
            // Scans the loaded hives under HKEY_USERS for a name containing "_CLASSES" in any case
            // and uses the text before its last occurrence as the user's key. For example,
            // "ABC_Classes" gives "ABC". The break means only the first matching user is copied.
            foreach (string sub in Registry.Users.GetSubKeyNames())
            {
                if (sub.ToUpper().LastIndexOf("_CLASSES") != -1)
                {
                    string userName = sub.Substring(0, sub.ToUpper().LastIndexOf("_CLASSES"));

                    var userRegKey = Registry.Users.CreateSubKey(userName).CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections");
                    var defaultRegKey = Registry.Users.CreateSubKey(".DEFAULT").CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections");

                    // A user with no such value has nothing to copy, and the engine still starts.
                    var settings = userRegKey.GetValue("DefaultConnectionSettings");
                    if (settings != null)
                        defaultRegKey.SetValue("DefaultConnectionSettings", settings, RegistryValueKind.Binary);

                    userRegKey?.Close();
                    defaultRegKey?.Close();

                    break;
                }
            }
        }
    }
}
