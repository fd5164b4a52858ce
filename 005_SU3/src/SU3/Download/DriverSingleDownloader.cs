/*
 * Downloads queued items and moves each finished archive into TargetPath under the item's download
 * name, with no unpacking or bundle. RunAsync creates the token, wires the worker's Progress and
 * WorkEnd handlers and queues one thread-pool loop that drains _downloadQueue, which Add feeds.
 * Every WorkEnd, whatever its result, disposes the token and clears _isRunning, so a run ends with
 * the first item that finishes. Events carry the run's _id rather than the downloader itself.
 */
using Serilog;
using SU3.Information;
using SU3.Install;
using SU3.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using SU3.Download.Workers;
using SU3.Data;
using SU3.Worker;

namespace SU3.Download
{
    public class DriverSingleDownloader : DriverDownloader
    {
        #region Delegates

        /// <summary>
        /// Raised from WorkEnd with the download's result, or with Process_Error when the finished
        /// file cannot be moved into place.
        /// </summary>
        public event Action<Guid, ErrorMessageType> DownloadCompleted;

        public event Action<Guid, DownloadStage, DownloadItem> 
            DownloadItemStatusChanged;

        #endregion Delegates

        #region Private Fields

        private readonly SU3Queue<DownloadItem> _downloadQueue = 
            new SU3Queue<DownloadItem>();

        private readonly DriverDownloadWorker _downloader = 
            new DriverDownloadWorker();

        /// <summary>
        /// Must be set before an item finishes, because the move destination is built from it.
        /// </summary>
        private string _targetPath = string.Empty;

        #endregion Private Fields

        #region Public Constructors

        public DriverSingleDownloader(Guid id) => _id = id;

        #endregion Public Constructors

        #region Public Properties

        public string TargetPath
        {
            get => _targetPath;
            set => _targetPath = value;
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Items added after a run has ended are ignored.
        /// </summary>
        public void Add(DownloadItem item)
        {
            // Unlike the bulk downloader, items are queued whether or not they have a FURL.
            if (_isRunning)
            {
                _downloadQueue.Append(item);
                _sigDownload.Set();
            }
        }

        public async Task RunAsync()
        {
            Log.Verbose("Enter DriverBulkDownloader::RunAsync");

            // No catalog is given to the worker; the item's entry is looked up through
            // DataSourceManager when the download ends.
            _downloader.TargetDB = null;

            // The token is created under _lock and then handed to the worker before any handler is
            // attached.
            lock (_lock) _cts = new CancellationTokenSource();
            _downloader.CancelToken = _cts.Token;

            _downloader.Progress += (item, progress)
                => DownloadItemStatusChanged?.Invoke(_id,
                    DownloadStage.Download, item as DownloadItem);

            _downloader.WorkEnd += (item, result) =>
            {
                var dlItem = item as DownloadItem;
                // Codes ordered at or past Error end the run as failed; the worker is stopped
                // before the caller is told.
                if (result >= ErrorMessageType.Error)//DownloadError
                {
                    item.Status = InstallStatus.Error;
                    _downloader.CancelAsync();
                    _isRunning = false;
                    DownloadCompleted?.Invoke(_id, result);
                }
                else
                {//DownloadSuccess
                    // A cancelled download's partial archive is deleted, and the caller receives
                    // Cancel whether or not the delete works.
                    if (result == ErrorMessageType.Cancel)
                    {
                        try
                        {
                            File.Delete(dlItem.LocalCompressFileInfo.FullName);
                            DownloadCompleted?.Invoke(_id, result);
                        }
                        catch (Exception ex)
                        {
                            DownloadCompleted?.Invoke(_id, result);
                            Log.Error(
                                $"Cannot delete temp downloaded file.(CIS: {dlItem.CIS}, Rev.: {dlItem.Rev})");
                            Log.Verbose(ex.Message);
                            Log.Verbose(ex.StackTrace);
                        }
                    }
                    else
                    {
                        // The item's entry is looked up by its Guid to name the destination. A
                        // download name N with a .zip archive gives TargetPath\N.zip.
                        var downloadItem = DataSourceManager.Instance
                            .getItemInfo(item.Guid);
                        var destinationFileInfo = new FileInfo(Path.Combine(
                            TargetPath,
                            GetItemDownloadTargetName(downloadItem) +
                            dlItem.LocalCompressFileInfo.Extension));
                        try
                        {
                            // Creates the destination folder if it does not exist yet.
                            if (!destinationFileInfo.Directory.Exists)
                            {
                                Directory.CreateDirectory(
                                    destinationFileInfo.Directory.FullName);
                            }

                            var dInfo = new DirectoryInfo(
                                destinationFileInfo.Directory.FullName);

                            try
                            {
                            // Applies the same Users rule as the bulk downloader, here on the
                            // folder receiving the file.
                            var dSecurity = dInfo.GetAccessControl();
                            dSecurity.AddAccessRule(new FileSystemAccessRule(
                                new SecurityIdentifier(
                                    WellKnownSidType.BuiltinUsersSid, null),
                                FileSystemRights.ReadData |
                                    FileSystemRights.WriteData |
                                    FileSystemRights.AppendData |
                                    FileSystemRights.ReadExtendedAttributes |
                                    FileSystemRights.WriteExtendedAttributes |
                                    FileSystemRights.ExecuteFile |
                                    FileSystemRights.ReadAttributes |
                                    FileSystemRights.WriteAttributes |
                                    FileSystemRights.Delete |
                                    FileSystemRights.ReadPermissions |
                                    FileSystemRights.Synchronize,
                                InheritanceFlags.ContainerInherit |
                                    InheritanceFlags.ObjectInherit,
                                PropagationFlags.NoPropagateInherit,
                                AccessControlType.Allow));
                            dInfo.SetAccessControl(dSecurity);
                            }
                            catch (Exception aclError)
                            {
                                // Where the folder's rights cannot be changed the file is moved all the same.
                                Log.Warning($"Cannot grant Users access to {dInfo.FullName}: {aclError.Message}");
                            }

                            // An existing file of the same name is deleted first, since File.Move
                            // throws when the destination exists.
                            if (File.Exists(destinationFileInfo.FullName))
                            {
                                File.Delete(destinationFileInfo.FullName);
                            }
                            File.Move(dlItem.LocalCompressFileInfo.FullName, destinationFileInfo.FullName);
                            DownloadCompleted?.Invoke(_id, result);
                        }
                        catch (Exception ex)
                        {
                            // A file that could not be moved into the target directory is not
                            // downloaded there: the run ends with an error.
                            DownloadCompleted?.Invoke(_id, ErrorMessageType.Process_Error);
                            Log.Error(
                                $"Cannot move downloaded file into target directory.(CIS: {dlItem.CIS}, Rev.: {dlItem.Rev})");
                            Log.Verbose(ex.Message);
                            Log.Verbose(ex.StackTrace);
                        }
                    }
                }
                // Runs after every branch, so the loop stops and the token is gone once any item
                // has finished.
                lock (_lock)
                {
                    if (_cts != null)
                    {
                        _cts.Dispose();
                        _cts = null;
                    }
                    _isRunning = false;
                }
            };

            // RunAsync returns as soon as the loop is queued.
            await Task.Factory.StartNew(() =>
                ThreadPool.QueueUserWorkItem(DownloadWorker));
        }

        public void CancelAsync()
        {
            // Stops the in-flight download under _lock and then calls Cleanup; _cts itself is not
            // cancelled here.
            lock (_lock) _downloader.CancelAsync();
            Cleanup();
        }

        private async void DownloadWorker(object obj)
        {
            while (_isRunning)
            {
                // Fetch returns null on an empty queue, which the pattern treats as no item.
                if (_downloadQueue.Fetch() is DownloadItem item)
                    await _downloader.RunAsync(item);
                else
                {
                    _sigDownload.WaitOne();
                    Thread.Sleep(10);
                }
            }
        }

        #endregion Public Methods
    }
}
