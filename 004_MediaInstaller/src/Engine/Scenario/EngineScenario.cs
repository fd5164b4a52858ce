/*
 * Drives the engine side of the installer. StartAsync starts the background worker once and then
 * calls InitializeEngine. InitializeEngine reloads configuration, initializes system information,
 * removes the logon task, and initializes and refreshes the data source. Status works out the
 * engine state on each read from system information and the data source, in a fixed priority
 * order. UpdateStatus publishes that state to the system monitor. RegisterRebootTask registers a
 * scheduled task that runs this executable at logon.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Serilog;
using SU3;
using SU3.Data;
using SU3.Information;
using SU3.IPCWork;
using SU3.SysMon;
using SU3.Utils;

namespace MediaInstaller.Engine.Scenario
{
    internal class EngineScenario
    {
        private LocalIpcMessageQueue<Message> _recvQueue = LocalIpcMessageQueue<Message>.EngineQueue;
        private LocalIpcMessageQueue<Message> _sendQueue = LocalIpcMessageQueue<Message>.ClientQueue;
        private readonly ABackgroundThreadWorker worker = new EngineScenarioWorker();
        private EngineStatus _status = EngineStatus.IDLE;
        private static EngineScenario _instance;

        private static object _sync = new object();
        /// <summary>
        /// Creation is guarded by the lock on every read, so only one EngineScenario is created
        /// even when several threads ask at once.
        /// </summary>
        public static EngineScenario Instance
        {
            get
            {
                lock (_sync)
                {
                    if (null == _instance)
                    {
                        _instance = new EngineScenario();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Registers, at a fixed task path, a task that starts this executable from its own
        /// directory five seconds after a logon, at the highest run level. It does nothing when the
        /// task scheduler is unavailable. InitializeEngine deletes the same path, so the task lasts
        /// only until the next engine start.
        /// </summary>
        public static void RegisterRebootTask()
        {
            if (!SystemInformation.HasTaskScheduler)
                return;
            using (TaskService service = new TaskService()) // Connect to local system.
            {
                // Create a new task definition and assign properties 
                TaskDefinition td = service.NewTask();
                td.RegistrationInfo.Date = DateTime.Now;
                td.RegistrationInfo.Author = "Author";
                td.RegistrationInfo.URI = @"\Quavilor\QuavilorUpdate\MediaLauncher";

                LogonTrigger d = new LogonTrigger { Enabled = true, Delay = new TimeSpan(0, 0, 5) };
                td.Triggers.Add(d);

                // Set permission for other users
                td.Principal.Id = "Author";
                td.Principal.GroupId = "S-1-5-32-545";
                td.Principal.RunLevel = TaskRunLevel.Highest;

                // A trigger that fires while the task is still running is ignored rather than
                // starting a second copy.
                td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;

                td.Settings.DisallowStartIfOnBatteries = false; // Disable
                td.Settings.StopIfGoingOnBatteries = false;     // Disable

                td.Settings.AllowHardTerminate = true;
                td.Settings.StartWhenAvailable = true;

                td.Settings.RunOnlyIfNetworkAvailable = false;

                td.Settings.IdleSettings.StopOnIdleEnd = true;
                td.Settings.IdleSettings.RestartOnIdle = false;

                td.Settings.AllowDemandStart = true;
                td.Settings.Enabled = true;
                td.Settings.Hidden = false;

                td.Settings.RunOnlyIfIdle = false;
                td.Settings.WakeToRun = false;

                // The scheduler may end a run after 12 hours; AllowHardTerminate above permits
                // that.
                td.Settings.ExecutionTimeLimit = TimeSpan.FromHours(12);
                td.Settings.Priority = (ProcessPriorityClass)7;

                td.Actions.Add(new ExecAction(App.AssemblyFilePath, null, App.AssemblyDirectory));
                service.RootFolder.RegisterTaskDefinition(@"\Quavilor\QuavilorUpdate\MediaLauncher", td);
            }
            Log.Information("Register reboot scheduled task.");
        }

        /// <summary>
        /// The checks run in priority order and the first match wins. For example, with the EULA
        /// accepted, a serial number set and the tutorial done, a data source reporting both an
        /// error and a needed reboot gives SYSTEM_ERROR. BUSY means the data source is not yet
        /// initialized, and IDLE comes only when every check passes. The result is also kept in
        /// _status.
        /// </summary>
        public EngineStatus Status
        {
            get
            {
                if (!SystemInformation.Instance.Eula)
                {
                    _status = EngineStatus.NEED_EULA;
                }
                else if (string.IsNullOrEmpty(SystemInformation.Instance.SerialNumber))
                {
                    _status = EngineStatus.NEED_SERIALNUMBER;
                }
                else if (!SystemInformation.Instance.Tutorial)
                {
                    _status = EngineStatus.NEED_TUTORIAL;
                }
                else if (DataSourceManager.Instance.SystemError)
                {
                    _status = EngineStatus.SYSTEM_ERROR;
                }
                else if (DataSourceManager.Instance.NeedReboot)
                {
                    _status = EngineStatus.NEED_REBOOT;
                }
                else if (DataSourceManager.Instance.NeedResume)
                {
                    _status = EngineStatus.NEED_RESUME;
                }
                else if (!DataSourceManager.Instance.Initialized)
                {
                    _status = EngineStatus.BUSY;
                }
                else
                {
                    _status = EngineStatus.IDLE;
                }

                return _status;
            }
        }

        public void UpdateStatus()
        {
            SysMonMgr.Instance.EngineStatus = Status;
        }

        /// <summary>
        /// async void, so StartAsync does not wait for it: the caller returns while the data source
        /// is still initializing, and exceptions from the awaited calls do not reach the caller.
        /// </summary>
        public async void InitializeEngine()
        {
            // Now you can debug when console open
            Console.WriteLine("Enter EngineScenario::InitializeEngine");

            Log.Verbose("Enter EngineScenario::InitializeEngine");

            Log.Information("Start Initialize : {0}", DateTime.Now.ToString("HH:mm:ss.fff"));
            ConfigManager.Instance.Reload();
            SystemInformation.Instance.Init("Quavilor Update3 MediaInstaller");
            // Removes any logon task left by RegisterRebootTask. A missing task or a scheduler
            // error is swallowed so initialization goes on.
            try
            {
                if (SystemInformation.HasTaskScheduler)
                {
                    using (TaskService ts = new TaskService())
                    {
                        ts.RootFolder.DeleteTask(@"\Quavilor\QuavilorUpdate\MediaLauncher", true);
                    }
                }
            }
            catch (Exception)
            {
            }
            // When data source initialization fails, only the resulting status is logged and item
            // status is not refreshed.
            if (false == await DataSourceManager.Instance.Init())
            {
                Log.Information("Engine Status : {0}", Status.ToString());
                Log.Verbose("Leave EngineScenario::InitializeEngine");
                return;
            }
            await DataSourceManager.Instance.RefreshItemStatus();

            Log.Information("End Initialize: {0}", DateTime.Now.ToString("HH:mm:ss.fff"));
            Log.Verbose("Leave EngineScenario::InitializeEngine");

            Console.WriteLine("Leave EngineScenario::InitializeEngine");
        }

        /// <summary>
        /// Set only after the worker and initialization have been started, so later StartAsync
        /// calls return early without restarting them.
        /// </summary>
        bool bWorkerReady = false;
        public void StartAsync()
        {
            Log.Verbose("Enter EngineScenario::InitializeEngine");
            if (bWorkerReady)
            {
                Log.Debug("Engine worker is already ready.");
                Log.Verbose("Leave EngineScenario::InitializeEngine");

                return;
            }
            // The worker is initialized and running before InitializeEngine begins loading data.
            worker.Init();
            worker.RunAsync();

            InitializeEngine();

            bWorkerReady = true;
            Log.Verbose("Leave EngineScenario::InitializeEngine");
        }
    }
}
