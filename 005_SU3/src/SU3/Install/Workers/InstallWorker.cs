/*
 * Runs the install step for an item at the Process stage. It reports progress 0 once, then ends by
 * raising WorkEnd with an ErrorMessageType. RunAsync chooses between server mode and media mode.
 * Server mode checks the archive's integrity, unzips it into a per-Guid folder under the data
 * directory, then runs the process handler's commands. Media mode runs the commands straight from
 * the process item's install path. Both look up the ProcessItem by the item's Guid and copy the
 * item's ProcessStep onto it; on success, the handler's NeedToReboot flag picks between the
 * statuses Reboot and BulkInstalled.
 */
using SU3.Data;
using SU3.Information;
using SU3.Install;
using SU3.Utils;
using SU3.Utils.Handlers;
using SU3.Worker;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace SU3.Install.Workers
{
    internal class InstallWorker : AWorkerBase
    {
        public override event WorkerProgressEventHandler Progress;
        public override event WorkerEndEventHandler WorkEnd;

        private void ProcessSvrMode(InstallItemInfo installItem)
        {
            // Every return path below calls this exactly once, so a caller gets one WorkEnd per
            // item, carrying the error code or Success.
            void SendWorkEnd(InstallItem o, ErrorMessageType msg) { WorkEnd?.Invoke(o, msg); };

            InstallItem item = installItem as InstallItem;

            ProcessHandler handler = new ProcessHandler(item);

            ProcessItem processItem = DataSourceManager.Instance.getProcessItem(item.Guid);

            // A missing ProcessItem ends the item at once with Process_Error; nothing is extracted
            // or run.
            if (processItem == null)
            {
                SendWorkEnd(item, ErrorMessageType.Process_Error);
                return;
            }
            // The step decides below whether extraction runs: only step 0 cleans and unzips, and
            // any other step reuses whatever is already in the folder.
            processItem.ProcessStep = item.ProcessStep;

            var dataDir = ConfigManager.Instance.DataDir;

            ItemInfo wrItem = DataSourceManager.Instance.getItemInfo(item.Guid);

            var fileInfo = new FileInfo(wrItem.InstallPath);
            FileInfo zipInfo = null;
            // The archive's local location depends on InstallPath. A zip extension, in any case,
            // means the archive is expected at dataDir\<Guid>.zip; otherwise dataDir\InstallFile
            // is used.
            if (fileInfo.Extension.ToUpper().EndsWith("ZIP"))
            {
                zipInfo = new FileInfo(Path.Combine(dataDir, item.Guid.ToString() + fileInfo.Extension));
            }
            else
            {
                zipInfo = new FileInfo(Path.Combine(dataDir, wrItem.InstallFile));
            }

            var unzipDir = Path.Combine(dataDir, item.Guid.ToString());

            item.Stage = InstallStage.Process;
            item.Status = InstallStatus.InProgress;
            Progress?.Invoke(item, 0);

            ErrorMessageType ret;
            if (processItem.ProcessStep == 0)
            {
                try
                {
                    // The old folder is removed so extraction starts clean. If that fails with an
                    // IOException, a fresh random-Guid folder under dataDir is used instead, and
                    // that path is the one later passed to Install.
                    if (Directory.Exists(unzipDir))
                        Directory.Delete(unzipDir, true);
                }
                catch (IOException)
                {
                    var dir = Path.Combine(dataDir, Guid.NewGuid().ToString());
                    Log.Warning("Change uncompress directory(IOEx): {0} -> {1}", unzipDir, dir);
                    unzipDir = dir;
                }

                // The check gets the install path's file name and the local archive path; the
                // default token means it cannot be cancelled.
                ret = SU3FileUtils.CheckFileIntegrity(fileInfo.Name, zipInfo.FullName, default(CancellationToken));
                if (ret != ErrorMessageType.Success)
                {
                    item.Status = InstallStatus.Error;
                    SendWorkEnd(item, ret);
                    return;
                }

                ret = SU3FileUtils.Unzip(zipInfo.FullName, unzipDir, default(CancellationToken));
                if (ret != ErrorMessageType.Success)
                {
                    item.Status = InstallStatus.Error;
                    SendWorkEnd(item, ret);
                    return;
                }
            }

            // Commands must be added successfully before Install runs. Install's last argument
            // tells it whether the install path was a zip.
            ret = handler.AddCmd(processItem);
            if (ret == ErrorMessageType.Success)
            {
                ret = handler.Install(processItem, unzipDir, fileInfo.Extension.ToUpper().EndsWith("ZIP"));
                if (ret == ErrorMessageType.Success)
                {
                    // A successful install still ends in BulkInstalled when the handler reports
                    // that a restart is required.
                    if (handler.NeedToReboot == false)
                    {
                        item.Status = InstallStatus.Reboot;
                    }
                    else
                    {
                        item.Status = InstallStatus.BulkInstalled;
                    }
                }
                else if (ret == ErrorMessageType.Cancel)
                {
                    // A cancelled install sets the status to Cancel rather than Error.
                    item.Status = InstallStatus.Cancel;
                    SendWorkEnd(item, ret);
                    return;
                }
                else
                {
                    Log.Information("Error : Run - Install()");
                    item.Status = InstallStatus.Error;
                    SendWorkEnd(item, ret);
                    return;
                }
            }
            else
            {
                Log.Information("Error : Run - AddCmd()");
                item.Status = InstallStatus.Error;
                SendWorkEnd(item, ret);
                return;
            }

            // Only the success path reaches here, so ret is Success.
            SendWorkEnd(item, ret);
        }

        /// <summary>
        /// Media mode: runs the install commands directly from processItem.installPath, with no
        /// integrity check or unzip. Any exception is logged and ends the item as a process
        /// error.
        /// </summary>
        private void ProcessMediaMode(InstallItemInfo installItem)
        {
            try
            {
                InstallItem item = installItem as InstallItem;

                // Rechecked here as well as in RunAsync; any other stage ends as Success without
                // running anything.
                if (item.Stage != InstallStage.Process)
                {
                    WorkEnd?.Invoke(item, ErrorMessageType.Success);
                    return;
                }

                ProcessHandler handler = new ProcessHandler(item);

                ProcessItem processItem = DataSourceManager.Instance.getProcessItem(item.Guid);

                if (processItem == null)
                {
                    WorkEnd?.Invoke(item, ErrorMessageType.Process_Error);
                    return;
                }
                processItem.ProcessStep = item.ProcessStep;

                var dataDir = ConfigManager.Instance.DataDir;
                item.Stage = InstallStage.Process;
                item.Status = InstallStatus.InProgress;
                Progress?.Invoke(item, 0);

                // Preset to Error, so the status stays Error unless a successful install replaces
                // it below.
                item.Status = InstallStatus.Error;

                ErrorMessageType ret = handler.AddCmd(processItem);
                if (ret == ErrorMessageType.Success)
                {
                    // The commands run from installPath itself, always with the zip flag set to
                    // true.
                    ret = handler.Install(processItem, processItem.installPath, true);
                    if (ret == ErrorMessageType.Success)
                    {
                        if (handler.NeedToReboot == false)
                        {
                            item.Status = InstallStatus.Reboot;
                        }
                        else
                        {
                            item.Status = InstallStatus.BulkInstalled;
                        }
                    }
                    else
                    {
                        Log.Information("Error : Run - Install()");
                        item.Status = InstallStatus.Error;
                        WorkEnd?.Invoke(item, ret);
                        return;
                    }
                }
                else
                {
                    Log.Information("Error : Run - AddCmd()");
                    item.Status = InstallStatus.Error;
                    WorkEnd?.Invoke(item, ret);
                    return;
                }

                WorkEnd?.Invoke(item, ErrorMessageType.Success);
            }
            catch (Exception ex)
            {
                // Covers any exception in the body. The status is set through installItem, the
                // parameter, so the item is still marked as failed and reported with
                // Process_Error.
                Log.Error("ProcessMediaMode Error : " + ex.Message + ", " + ex.StackTrace);
                installItem.Status = InstallStatus.Error;
                WorkEnd?.Invoke(installItem, ErrorMessageType.Process_Error);
            }
        }

        /// <summary>
        /// Only items at the Process stage, which the install loop sets, are installed. Any other
        /// stage is reported as success at once, so the pipeline moves on.
        /// </summary>
        public override async Task RunAsync(InstallItemInfo itemInfo)
        {
            InstallItem item = itemInfo as InstallItem;

            if (item.Stage != InstallStage.Process)
            {
                WorkEnd?.Invoke(item, ErrorMessageType.Success);
                return;
            }

            // Server mode when MediaMode is false; media mode otherwise.
            if (ConfigManager.Instance.MediaMode == false)
            {
                ProcessSvrMode(itemInfo);
            }
            else
            {
                ProcessMediaMode(itemInfo);
            }
        }
    }
}
