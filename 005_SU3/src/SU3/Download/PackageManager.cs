/*
 * Checks and unpacks one downloaded archive per RunAsync call and reports the outcome through
 * WorkEnd. DestDir and TargetDB must be set first, and CancelToken optionally. The item is matched
 * to TargetDB by CIS and revision, and a new folder under DestDir is chosen from its download
 * name. The archive is integrity-checked against the server file name, extracted there and then
 * deleted. Failed checks, failed extraction, cancellation, failed deletion and exceptions all
 * report through WorkEnd with their own code.
 */
using Serilog;
using SU3.Information;
using SU3.Utils;
using SU3.Worker;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace SU3.Download
{
    class PackageManager : AWorkerBase
    {
        #region Fields
        /// <summary>
        /// Left at default when no token is set, which RunAsync treats as never cancelled.
        /// </summary>
        private CancellationToken _ct;
        private List<ItemInfo> _targetDB;
        private string _destDir;
        #endregion

        #region Properties

        public CancellationToken CancelToken
        {
            get { return _ct; }
            set { _ct = value; }
        }

        public string DestDir
        {
            get { return _destDir; }
            set { _destDir = value; }
        }

        public List<ItemInfo> TargetDB
        {
            get { return _targetDB; }
            set { _targetDB = value; }
        }
        public override event WorkerProgressEventHandler Progress;
        public override event WorkerEndEventHandler WorkEnd;
        #endregion
        /// <summary>
        /// Returns Process_PackagingFail when the delete throws. Only the success path acts on that
        /// result; the integrity-failure and cancel paths ignore it.
        /// </summary>
        private ErrorMessageType DeleteCompressedFile(string path)
        {
            try
            {
                File.Delete(path);
                return ErrorMessageType.Success;
            }
            catch (Exception ex)
            {
                var classNm = MethodBase.GetCurrentMethod().ReflectedType.Name;
                var mtdNm = MethodBase.GetCurrentMethod().Name;
                Log.Error($"{classNm}>{mtdNm} : {ex.Message}");
                Log.Verbose(ex.StackTrace);
                return ErrorMessageType.Process_PackagingFail;
            }
        }

        public override async Task RunAsync(InstallItemInfo itemInfo)
        {
            DownloadItem item = itemInfo as DownloadItem;
            try
            {
                // First throws when no entry matches; the catch turns that into
                // Process_MakePackageFail.
                var targetItem = _targetDB.First(e => item.CIS == e.CIS && item.Rev == e.REV);
                ErrorMessageType ret = ErrorMessageType.Success;

                DirectoryInfo targetDir = new DirectoryInfo(_destDir);
                string targetDirName = DriverDownloader.GetItemDownloadTargetName(targetItem);
                string totalTargetDirName = targetDirName;
                int i = 1;
                while (targetDir.GetDirectories(totalTargetDirName).Length != 0) totalTargetDirName = $"{targetDirName}({i++})";

                item.LocalExtractDirectory = new DirectoryInfo(Path.Combine(_destDir, totalTargetDirName));

                // Reported once at 100 before the check starts; the bulk downloader turns it into
                // a Packaging stage update.
                Progress.Invoke(itemInfo, 100);
                // FileIntegrity Check
                ret = await Task<ErrorMessageType>.Factory.StartNew(() => SU3FileUtils.CheckFileIntegrity(item.SvrFileInfo.Name, item.LocalCompressFileInfo.FullName, _ct));
                if (ret != ErrorMessageType.Success)
                {
                    Log.Error($"File integrity check failed.(ID: {item.CIS}{item.Rev})");
                    WorkEnd?.Invoke(item, ret);
                    DeleteCompressedFile(item.LocalCompressFileInfo.FullName);
                    return;
                }
                // UNZIP
                if (_ct == default(CancellationToken) || !_ct.IsCancellationRequested)
                {
                    // The archive is extracted into the folder chosen above.
                    ret = await Task<ErrorMessageType>.Factory.StartNew(() => SU3FileUtils.Unzip(item.LocalCompressFileInfo.FullName, item.LocalExtractDirectory.FullName, _ct));
                    if (ret != ErrorMessageType.Success)
                    {
                        WorkEnd?.Invoke(item, ret);
                        return;
                    }
                }
                else
                {
                    // Cancelled before unpacking: nothing was extracted, so the item ends as
                    // cancelled and its archive is deleted.
                    WorkEnd?.Invoke(item, ErrorMessageType.Cancel);
                    DeleteCompressedFile(item.LocalCompressFileInfo.FullName);
                    return;
                }
                // The archive is deleted only after a successful extraction; if that delete fails,
                // the item fails.
                ret = DeleteCompressedFile(item.LocalCompressFileInfo.FullName);
                if (ret != ErrorMessageType.Success)
                {
                    WorkEnd?.Invoke(item, ret);
                    return;
                }
                WorkEnd?.Invoke(item, ErrorMessageType.Success);
            }
            catch (Exception ex)
            {
                // Covers any exception, such as no catalog match or a failure while choosing the
                // folder.
                WorkEnd?.Invoke(item, ErrorMessageType.Process_MakePackageFail);
                Log.Error($"Error RunAsync of PackageManager. (Msg : {ex.Message})");
            }
        }
    }
}
