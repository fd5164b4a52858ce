/*
 * Two stage workers for the bulk installer, both reporting through WorkEnd, whose subscribers
 * route the item onward. DownloadWorker passes items not at the Download stage straight on, fakes
 * a finished download in media mode, and otherwise downloads the item's file into the data
 * directory. It forwards ratio changes as Progress and maps the result to one WorkEnd call through
 * local handlers attached per run. HistoryWorker appends the item's history record to both the
 * history file and the action log, tagging the install type and auto-install flag.
 */
using Serilog;
using SU3.Data;
using SU3.Information;
using SU3.Utils;
using SU3.Utils.Handlers;
using SU3.Worker;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SU3.Install.Workers
{
    class DownloadWorker : AWorkerBase
    {
        public override event WorkerProgressEventHandler Progress;
        public override event WorkerEndEventHandler WorkEnd;

        private readonly FileDownloader _downloader = new FileDownloader();
        private int percent;
        private CancellationTokenSource _cts;

        /// <summary>
        /// Guid of the item most recently passed to RunAsync, set even for items that skip
        /// downloading. CancelInstallation compares against it to decide whether to cancel the live
        /// download.
        /// </summary>
        public Guid currentItemID;

        public override async Task RunAsync(InstallItemInfo itemInfo)
        {
            var info = itemInfo as InstallItem;
            this.currentItemID = info.Guid;

            // Items at any other stage report Success at once without downloading, which is how
            // resumed and Emergency items pass through.
            if (info.Stage != InstallStage.Download)
            {
                WorkEnd?.Invoke(info, ErrorMessageType.Success);
                return;
            }

            if (ConfigManager.Instance.MediaMode)
            {
                // Media Mode: skip the download and report completion

                this.currentItemID = info.Guid;
                info.Stage = InstallStage.Download;
                info.Percentage = 100;
                Progress?.Invoke(info, 0);
                Thread.Sleep(10);
                info.Status = InstallStatus.Reboot;
                WorkEnd?.Invoke(info, ErrorMessageType.Success);
                return;
            }

            var downloadItem = DataSourceManager.Instance.getDownloadItem(info.Guid);

            //Cancel Token
            _cts = new CancellationTokenSource();
            // A new token source is made per download, so CancelAsync cancels only the download
            // started last.
            this._downloader.CancelToken = _cts.Token;

            info.ProcessStep = 0;

            //Download Code
            Directory.CreateDirectory(ConfigManager.Instance.DataDir);
            var downloadFilePath = ConfigManager.Instance.DataDir;
            // ZIP archives are saved under the item's Guid with the original extension, and other
            // files keep the install file's name. For example, filePath "pkg.zip" gives
            // DataDir/<guid>.zip.
            if (Path.GetExtension(downloadItem.filePath).ToUpper().EndsWith("ZIP"))
            {
                downloadFilePath = Path.Combine(ConfigManager.Instance.DataDir, info.Guid.ToString() + Path.GetExtension(downloadItem.filePath));
            }
            else
            {
                downloadFilePath = Path.Combine(ConfigManager.Instance.DataDir, Path.GetFileName(downloadItem.installFile));
            }

            // With an empty URL the method returns without raising WorkEnd.
            if (!string.IsNullOrEmpty(downloadItem.fURL))
            {
                Log.Information("Start Download : {0}", downloadItem.guid);

                _downloader.Content = info;
                var prevStatus = info.Status;

                void changeHandler(FileDownloader d, WebDownloadProgress p)
                {
                    // percent holds the last ratio reported, so callbacks that repeat the same
                    // ratio raise no Progress.
                    if (percent != p.Ratio)
                    {
                        var item = d.Content as InstallItem;
                        percent = p.Ratio;
                        item.Status = InstallStatus.InProgress;
                        item.Percentage = p.Ratio;
                        Progress?.Invoke(item, 0);
                    }
                }

                void completeHandler(FileDownloader d, WebDownloadResult e)
                {
                    // The handlers detach themselves so the shared downloader does not call them
                    // again for a later item.
                    _downloader.ProgressChanged -= changeHandler;
                    _downloader.DownloadCompleted -= completeHandler;

                    var item = d.Content as InstallItem;
                    item.Status = InstallStatus.Reboot;

                    // Success and AlreadyCurrent pass through. A first failure is reported as
                    // Network_Error, which makes the bulk handler mark the item Retry. A failure
                    // on an item whose status was already Retry passes the downloader's own code.
                    if (e.ErrorCode == ErrorMessageType.Success || e.ErrorCode == ErrorMessageType.Item_AlreadyCurrent)
                    {
                        WorkEnd?.Invoke(item, e.ErrorCode);
                    }
                    else if (prevStatus == InstallStatus.Retry)
                    {
                        WorkEnd?.Invoke(item, e.ErrorCode);
                    }
                    else // Network error
                    {
                        WorkEnd?.Invoke(item, ErrorMessageType.Network_Error);
                    }
                }

                _downloader.ProgressChanged += changeHandler;
                _downloader.DownloadCompleted += completeHandler;

                info.Status = InstallStatus.InProgress;

                await this._downloader.DownloadFileAsync(downloadItem.fURL, downloadFilePath);
            }
        }

        public void CancelAsync()
        {
            if (_cts != null)
            {
                _cts.Cancel();
            }
        }
    }

    class HistoryWorker : AWorkerBase
    {
        public override event WorkerProgressEventHandler Progress;
        public override event WorkerEndEventHandler WorkEnd;

        public override async Task RunAsync(InstallItemInfo itemInfo)
        {
            var info = itemInfo as InstallItem;
            var historyHandler = new HistoryHandler();

            info.Stage = InstallStage.History;
            info.Status = (info.Status == InstallStatus.Error || info.Status == InstallStatus.Done) ? info.Status : InstallStatus.InProgress;

            Progress?.Invoke(info, 0);

            // When there is no history record, the item reports Success without writing anything.
            var historyItem = DataSourceManager.Instance.getHistoryItem(info.Guid);

            if (historyItem == null)
            {
                WorkEnd?.Invoke(info, ErrorMessageType.Success);
                return;
            }

            historyHandler.SetResultCode(info, historyItem);

            // A NewlyInstall condition is logged as INSTALL, and any other condition as UPDATE.
            historyItem.SWMTYPE = info.CR == ConditionResult.NewlyInstall ? "INSTALL" : "UPDATE";
            historyItem.AUTOINSTALL = info.AutoUpdate ? "Y" : "N";

            // Each file is read back whole, the record appended and the full list written out
            // again, first for the history and then for the action log.
            var iHistories = historyHandler.ReadHistoryFromFileAsync();
            iHistories.Add(historyItem);
            historyHandler.WriteHistoryOnFile(iHistories);

            var iActionLogs = historyHandler.ReadActionLogFromFileAsync();
            iActionLogs.Add(historyItem);
            historyHandler.WriteActionLogOnFile(iActionLogs);

            info.Status = (info.Status == InstallStatus.Error || info.Status == InstallStatus.Done) ? info.Status : InstallStatus.InProgress;
            WorkEnd?.Invoke(info, ErrorMessageType.Success);
        }
    }
}
