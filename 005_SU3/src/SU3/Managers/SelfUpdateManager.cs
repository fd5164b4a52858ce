/*
 * Handles the updater's own update. It downloads a package into the configured data folder and
 * checks the file against a server-side name. It then extracts the package into a "SelfUpdate"
 * folder beside it. A Windows scheduled task can run an executable once as the local system
 * account. DownloadSelfUpdateFile and UnZipSelfUpdateFile report failure as false, while
 * MakeTaskScheduler logs and rethrows.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Serilog;
using Microsoft.Win32.TaskScheduler;
using SU3.Information;
using SU3.Data;
using SU3.Utils;


namespace SU3.Managers
{
    public class SelfUpdateManager
    {
        public SelfUpdateManager()
        {

        }


        private static string TASKSCHEDULERNAME = "QuavilorUpdateServiceUpdate";
        private static SelfUpdateManager _instance;
        private static object _sync = new object();


        public static SelfUpdateManager Instance
        {
            get
            {
                lock (SelfUpdateManager._sync)
                {
                    _instance = new SelfUpdateManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Returns true only if the downloader raised DownloadCompleted before the blocking wait
        /// ended. Any exception, or a download that never raises the event, gives false.
        /// </summary>
        public bool DownloadSelfUpdateFile(string url)
        {
            bool ret = false;
            
            
            try
            {
                string dir = ConfigManager.Instance.DataDir;
                // Keeps the URL's extension. For example, ".../pkg.zip" becomes
                // "<DataDir>\SelfUpdate.zip".
                string targetPath = Path.Combine(dir, $@"SelfUpdate{Path.GetExtension(url)}");
                
                // The folder must exist before File.Delete, which throws when the directory is
                // missing but not when only the file is missing.
                Directory.CreateDirectory(dir);
                File.Delete(targetPath);

                FileDownloader downloader = new FileDownloader();
                // Flag captured by the lambda; the download's outcome reaches the caller through
                // this variable alone.
                downloader.DownloadCompleted += (d, r) =>
                {
                    ret = true;
                };

                // Runs the async download on the thread pool and blocks the calling thread until
                // it finishes.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    await downloader.DownloadFileAsync(url, targetPath);
                }).GetAwaiter().GetResult();
            }
            catch
            {
                return false;
            }

            return ret;
        }

        /// <summary>
        /// targetPath is the downloaded archive and svrFileName is the name given to the integrity
        /// check. For example, C:\data\SelfUpdate.zip is verified and then extracted to
        /// C:\data\SelfUpdate. Any failed step returns false.
        /// </summary>
        public bool UnZipSelfUpdateFile(string svrFileName, string targetPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(targetPath) && File.Exists(targetPath))
                {
                    // Removes any earlier extraction so old files don't mix with the new package.
                    if (System.IO.Directory.Exists(Path.Combine(System.IO.Path.GetDirectoryName(targetPath), "SelfUpdate")))
                    {
                        System.IO.Directory.Delete(Path.Combine(System.IO.Path.GetDirectoryName(targetPath), "SelfUpdate"), true);
                    }

                    // Blocks on a task until the integrity check ends; a mismatch stops the method
                    // before anything is extracted.
                    ErrorMessageType md5Result = Task<ErrorMessageType>.Factory.StartNew(() => SU3FileUtils.CheckFileIntegrity(svrFileName, targetPath)).Result;

                    if (md5Result != ErrorMessageType.Success)
                    {
                        return false;
                    }

                    ErrorMessageType unzipResult = SU3FileUtils.Unzip(targetPath, Path.Combine(System.IO.Path.GetDirectoryName(targetPath), "SelfUpdate"));
                    
                    if (unzipResult != ErrorMessageType.Success)
                    {
                        return false;
                    }
                }
                else
                {
                    // No downloaded file: nothing was checked or extracted.
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers a task that runs path once when the task is registered. It returns at once
        /// when the system reports no task scheduler.
        /// </summary>
        public void MakeTaskScheduler(string path)
        {
            // Silent return: the caller can't tell this case from a successful registration.
            if (!SystemInformation.HasTaskScheduler)
                return;
            try
            {
                TaskService ts = new TaskService();
                TaskDefinition taskDefine = ts.NewTask();
                
                // Trigger on registration
                taskDefine.Triggers.AddNew(TaskTriggerType.Registration);
                // Program execution registration
                taskDefine.Actions.Add(new ExecAction(path, null, null));
                
                // SID S-1-5-18 runs the task without a logged-on user.
                taskDefine.Principal.Id = "Author";
                taskDefine.Principal.UserId = "S-1-5-18";	//System
                // The LUA run level asks for no elevated rights.
                taskDefine.Principal.RunLevel = TaskRunLevel.LUA;

                // Registration of operation after the failure
                taskDefine.Settings.RestartInterval = new TimeSpan(0, 1, 0);
                // With the one-minute RestartInterval, a failed run is retried up to three times.
                taskDefine.Settings.RestartCount = 3;
                taskDefine.Settings.StartWhenAvailable = true;

                // These two battery flags let the task start and keep running on battery power.
                taskDefine.Settings.StopIfGoingOnBatteries = false;
                taskDefine.Settings.DisallowStartIfOnBatteries = false;
                taskDefine.Settings.StartWhenAvailable = true;

                // Stored under a fixed name in the scheduler's root folder.
                ts.RootFolder.RegisterTaskDefinition(TASKSCHEDULERNAME, taskDefine);
            }
            catch (Exception ex)
            {
                // The caller learns that the task was not registered.
                Log.Error("SelfUpdateManager>MakeTaskScheduler : " + ex.Message);
                throw;
            }
        }


    }
}
