/*
 * Downloads one driver package for a DownloadItem. It resolves the item's ItemInfo, derives the
 * server and local file locations, then runs a FileDownloader whose progress and completion
 * callbacks update the item and are forwarded as Progress and WorkEnd events. The ItemInfo comes
 * from DataSourceManager by Guid unless TargetDB is set, in which case it is matched by CIS and
 * revision. CancelAsync cancels the token source created by the most recent RunAsync call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SU3.Information;
using SU3.Data;
using SU3.Utils;
using SU3.Worker;

namespace SU3.Download.Workers
{
    internal class DriverDownloadWorker : AWorkerBase
    {
        #region Field
        /// <summary>
        /// When set, this list replaces the DataSourceManager lookup in RunAsync.
        /// </summary>
        private List<ItemInfo> _targetDB = null;
        private CancellationTokenSource _cts;
        private CancellationToken _ct;
        #endregion


        #region Event
        public override event WorkerProgressEventHandler Progress;
        public override event WorkerEndEventHandler WorkEnd;
        #endregion


        #region Property
        public List<ItemInfo> TargetDB { get => _targetDB; set => _targetDB = value; }
        /// <summary>
        /// Each RunAsync overwrites this with a fresh token, so a token assigned beforehand is not
        /// used for the download.
        /// </summary>
        public CancellationToken CancelToken { get => _ct; set => _ct = value; }
        #endregion


        #region Public
        public override async Task RunAsync(InstallItemInfo itemInfo)
        {
            // itemInfo must be a DownloadItem, because the as cast yields null for any other type.
            DownloadItem item = itemInfo as DownloadItem;
            ItemInfo info = null;

            string path = Path.Combine(ConfigManager.Instance.DataDir, "Download");

            FileDownloader downloader = new FileDownloader();

            _cts = new CancellationTokenSource();
            CancelToken = _cts.Token;
            downloader.CancelToken = this.CancelToken;

            //Get file List
            if (_targetDB == null)
            {
                info = SU3.Data.DataSourceManager.Instance.getItemInfo(item.Guid);
                if (info == null)
                {
                    WorkEnd?.Invoke(item, ErrorMessageType.Process_NoInstallFile);
                    return;
                }
            }
            else
            {
                // Matches on both CIS and REV, and reports Process_NoInstallFile when nothing
                // matches. When several entries match, First takes the earliest one in the list.
                if (_targetDB.Any(e => e.CIS == item.CIS && e.REV == item.Rev) == false)
                {
                    WorkEnd?.Invoke(item, ErrorMessageType.Process_NoInstallFile);
                    return;
                }
                info = _targetDB.First(e => e.CIS == item.CIS && e.REV == item.Rev);
            }

            Directory.CreateDirectory(path);

            item.SvrFileInfo = new FileInfo(info.InstallPath);
            // The local name is the info Guid plus the server file's extension; for example, an
            // InstallPath ending in driver.cab is stored as <DataDir>\Download\<Guid>.cab.
            item.LocalCompressFileInfo = new FileInfo(Path.Combine(path, info.Guid.ToString() + item.SvrFileInfo.Extension));
            item.FURL = info.FURL;
            item.Thumbnail = info.Thumbnail;

            downloader.Content = item;

            downloader.ProgressChanged += (FileDownloader d, WebDownloadProgress p) =>
            {
                DownloadItem di = d.Content as DownloadItem;
                di.Status = InstallStatus.InProgress;

                // Progress is raised only when the ratio changes, so repeated reports of the same
                // percentage are suppressed.
                if (di.Percentage != p.Ratio)
                {
                    di.Percentage = p.Ratio;
                    Progress?.Invoke(di, p.Ratio);
                }
            };

            downloader.DownloadCompleted += (FileDownloader d, WebDownloadResult r) =>
            {
                DownloadItem di = d.Content as DownloadItem;
                // Cancellation takes priority over failure: a cancelled download is marked Cancel
                // even if Result is false. Progress 100 is raised before WorkEnd in every outcome.
                di.Status = r.Cancelled == true ?
                            InstallStatus.Cancel : (r.Result == false ? InstallStatus.Error : InstallStatus.Done);

                Progress?.Invoke(di, 100);
                WorkEnd?.Invoke(di, r.ErrorCode);
            };

            item.Stage = InstallStage.Process;
            item.Status = InstallStatus.InProgress;
            // The handlers are attached before the download starts, so callbacks raised during the
            // transfer reach them.
            await downloader.DownloadFileAsync(item.FURL, item.LocalCompressFileInfo.FullName);
        }

        public void CancelAsync()
        {
            // Has no effect before the first RunAsync; after that it cancels only the token of the
            // latest run.
            if (_cts != null)
            {
                _cts.Cancel();
            }
        }
        #endregion
    }
}
