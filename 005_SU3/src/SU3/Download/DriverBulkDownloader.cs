/*
 * Builds a self-contained update bundle in a new folder under the configured download path. Items
 * queued through Add are downloaded one at a time, then handed to PackageManager to be checked and
 * unpacked into per-item folders. Once the last counted item is packaged, an XML item list,
 * thumbnails and a copy of the running installer are written beside them. RunAsync must run first:
 * it picks the folder, creates the token, wires the worker events and queues two thread-pool
 * loops; a successful download moves an item to _pkgQueue, and a packaged one moves to
 * _historyQueue for Packaging. A failed download or package raises DownloadCompleted with the
 * error, stops both loops and calls CancelAsync.
 */
using Serilog;
using SU3.Data;
using SU3.Download.Workers;
using SU3.Information;
using SU3.Install;
using SU3.Utils;
using SU3.Worker;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SU3.Download
{
    /// <summary>
    /// The fields _id, _isRunning, _lock, _cts, _sigDownload and _sigPkgMgr, Cleanup and
    /// GetItemDownloadTargetName are not declared here and come from DriverDownloader.
    /// </summary>
    public class DriverBulkDownloader : DriverDownloader
    {
        #region Delegates

        /// <summary>
        /// Raised with an error code when the folder cannot be created or a download or packaging
        /// step fails, and with Packaging's result after the last item is packaged.
        /// </summary>
        public event Action<DriverBulkDownloader, ErrorMessageType> DownloadCompleted;
        /// <summary>
        /// Tags each update with its stage: Download from the download worker, Packaging from
        /// PackageManager, and Clean once a packaged item's leftover archive has been handled.
        /// </summary>
        public event Action<DriverBulkDownloader, DownloadStage, DownloadItem> DownloadItemStatusChanged;

        #endregion Delegates

        #region Private Fields

        /// <summary>
        /// Filled by Add and drained by DownloadWorker.
        /// </summary>
        private readonly SU3Queue<DownloadItem> _downloadQueue = new SU3Queue<DownloadItem>();
        /// <summary>
        /// Items that finished packaging; Packaging drains it to build the XML list and choose
        /// thumbnails.
        /// </summary>
        private readonly SU3Queue<DownloadItem> _historyQueue = new SU3Queue<DownloadItem>();
        /// <summary>
        /// Items whose download succeeded, waiting for PackageWorker.
        /// </summary>
        private readonly SU3Queue<DownloadItem> _pkgQueue = new SU3Queue<DownloadItem>();
        /// <summary>
        /// Checks and unpacks each downloaded archive; its DestDir and TargetDB are set in
        /// RunAsync.
        /// </summary>
        private readonly PackageManager _pkgMgr = new PackageManager();
        private readonly DriverDownloadWorker _downloader = new DriverDownloadWorker();
        private string _targetPath = string.Empty;
        /// <summary>
        /// The caller's own list is kept, not copied. Items are matched to it by CIS and revision,
        /// and its Information and Hardware entries are also added to the XML list.
        /// </summary>
        private readonly List <SU3.Information.ItemInfo> _targetDB;
        private readonly DownloadTargetInfo _targetSystem;
        /// <summary>
        /// Items accepted but not yet through packaging, changed with Interlocked. For example,
        /// three Adds followed by two packaging ends leave 1, and only the end that brings it to 0
        /// starts Packaging.
        /// </summary>
        private int _totalItemCount = 0;

        #endregion Private Fields

        #region Public Constructors

        public DriverBulkDownloader(Guid id, DownloadTargetInfo targetSystem, List<SU3.Information.ItemInfo> db)
        {
            _id = id;
            _targetSystem = targetSystem;
            _targetDB = db;
        }

        #endregion Public Constructors

        #region Public Properties

        public DownloadTargetInfo TargetSystem { get { return _targetSystem; } }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Items are accepted until the run ends; anything added after a failure, or without a
        /// download address, is dropped and does not count toward the total.
        /// </summary>
        public void Add(DownloadItem item)
        {
            // DownloadWorker skips items without FURL, so counting one would keep _totalItemCount
            // from ever reaching zero.
            if (_isRunning && !string.IsNullOrEmpty(item.FURL))
            {
                // The count is raised before the item is queued, so a worker cannot finish the
                // item and decrement before the increment has happened.
                Interlocked.Increment(ref _totalItemCount);
                _downloadQueue.Append(item);
                // Wakes DownloadWorker if it is parked on an empty queue.
                _sigDownload.Set();
            }
        }

        public async Task RunAsync()
        {
            Log.Verbose("Enter DriverBulkDownloader::RunAsync");

            // A folder that does not yet exist is chosen on every run; see GetTargetPath.
            _targetPath = GetTargetPath();

            // Both workers need the same catalog to match items, and the package manager extracts
            // under this run's folder.
            _downloader.TargetDB = _targetDB;
            _pkgMgr.DestDir = _targetPath;
            _pkgMgr.TargetDB = _targetDB;

            lock (_lock)
            {
                // A new source is made for each run, because the end of a run disposes and clears
                // _cts.
                _cts = new CancellationTokenSource();
            }

            try
            {
                Directory.CreateDirectory(_targetPath);
                DirectoryInfo dInfo = new DirectoryInfo(_targetPath);

                try
                {
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                // Grants built-in Users read, write, delete and execute rights. Because of
                // NoPropagateInherit, the rule is inherited only by the folder's direct children,
                // such as an item's extract folder, and not by the files inside that folder.
                dSecurity.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
                }
                catch (Exception aclError)
                {
                    // Where the folder's rights cannot be changed the bundle is made all the same.
                    Log.Warning($"Cannot grant Users access to {_targetPath}: {aclError.Message}");
                }
            }
            catch (Exception ex)
            {
                // Class and method names are read by reflection for the log line.
                var classNm = MethodBase.GetCurrentMethod().ReflectedType.Name;
                var mtdNm = MethodBase.GetCurrentMethod().Name;
                Log.Error($"{classNm}>{mtdNm} : {ex.Message}");
                Log.Verbose(ex.StackTrace);
                // If the folder cannot be created, the method returns before any handler is
                // attached or worker started, and reports the failure.
                DownloadCompleted?.Invoke(this, ErrorMessageType.Process_PackagingFail);
                return;
            }

            // The token is handed out only after the folder exists, so a run that failed above
            // never starts a worker.
            _downloader.CancelToken = _cts.Token;

            // Downloader Setup
            _downloader.Progress += new WorkerProgressEventHandler(delegate (InstallItemInfo item, int progress)
            {
                // Forwards the downloader's progress as a Download stage update for that item.
                DownloadItemStatusChanged?.Invoke(this, DownloadStage.Download, (item as DownloadItem));
            });
            // Runs when the downloader finishes an item. Success queues it for packaging, Cancel
            // is ignored, and any other result ends the whole run.
            _downloader.WorkEnd += new WorkerEndEventHandler(delegate (InstallItemInfo item, ErrorMessageType result)
            {
                if (result == ErrorMessageType.Success)
                {//DownloadSuccess
                    // Queues the item and then wakes PackageWorker.
                    _pkgQueue.Append(item as DownloadItem);
                    _sigPkgMgr.Set();
                }
                else if (result != ErrorMessageType.Cancel)
                {//DownloadFail: a download cancelled by the run's own end is not reported again
                    item.Status = InstallStatus.Error;
                    // Clearing _isRunning makes both loops leave at their next check and makes Add
                    // refuse further items.
                    _isRunning = false;
                    DownloadCompleted?.Invoke(this, result);
                    // _cts is disposed and nulled under _lock. As a result, the CancelAsync call
                    // below skips Cancel and only stops the downloader and runs Cleanup.
                    lock (_lock)
                    {
                        if (_cts != null)
                        {
                            _cts.Dispose();
                            _cts = null;
                        }
                    }
                    CancelAsync();
                }

            });

            // PackageManager Setup
            _pkgMgr.Progress += new WorkerProgressEventHandler(delegate (InstallItemInfo item, int progress)
            {
                // Forwards PackageManager progress as a Packaging stage update.
                DownloadItemStatusChanged?.Invoke(this, DownloadStage.Packaging, (item as DownloadItem));
            });
            _pkgMgr.WorkEnd += new WorkerEndEventHandler(delegate (InstallItemInfo item, ErrorMessageType result)
            {
                DownloadItem downloadItem = item as DownloadItem;
                // Every packaging end, whether it failed or succeeded, lowers the outstanding
                // count.
                Interlocked.Decrement(ref _totalItemCount);
                // Codes ordered at or past ErrorMessageType.Error count as failures; lower codes
                // such as Success take the success branch.
                if (result >= ErrorMessageType.Error)
                {//PackageError
                    item.Status = InstallStatus.Error;
                    DownloadCompleted?.Invoke(this, result);
                    lock (_lock)
                    {
                        if (_cts != null)
                        {
                            _cts.Dispose();
                            _cts = null;
                        }
                        _isRunning = false;
                    }
                    CancelAsync();
                    return;
                }
                else
                {//Success
                    // Ready marks the item as packaged, and it is queued for the XML list.
                    item.Status = InstallStatus.Ready;
                    _historyQueue.Append(item as DownloadItem);
                    // A leftover archive is removed here; a failed delete is only logged and does
                    // not fail the item.
                    if (downloadItem.LocalCompressFileInfo.Exists)
                    {
                        try
                        {
                            File.Delete(downloadItem.LocalCompressFileInfo.FullName);
                        }
                        catch (Exception ex)
                        {
                            var classNm = MethodBase.GetCurrentMethod().ReflectedType.Name;
                            var mtdNm = MethodBase.GetCurrentMethod().Name;
                            Log.Error($"{classNm}>{mtdNm} : {ex.Message}");
                            Log.Verbose(ex.StackTrace);
                        }

                    }
                    DownloadItemStatusChanged?.Invoke(this, DownloadStage.Clean, (item as DownloadItem));
                    // Checked after this handler's decrement. With two items, the first end leaves
                    // 1 and returns, and the second leaves 0 and builds the bundle.
                    if (_totalItemCount == 0)
                    {
                        // Packaging runs on this handler's thread while _isRunning is still true,
                        // which its history loop needs; _isRunning is cleared only afterwards.
                        var ret = Packaging();
                        DownloadCompleted?.Invoke(this, ret);
                        lock (_lock)
                        {
                            if (_cts != null)
                            {
                                _cts.Dispose();
                                _cts = null;
                            }
                            _isRunning = false;
                        }
                        CancelAsync();
                    }

                    return;
                }
            });

            // StartNew only queues the two loops, so RunAsync returns once they are queued, not
            // when the run ends.
            await Task.Factory.StartNew(() =>
            {
                ThreadPool.QueueUserWorkItem(DownloadWorker);
                ThreadPool.QueueUserWorkItem(PackageWorker);
            });
        }

        /// <summary>
        /// Runs one download at a time. An empty queue parks the loop on the signal until Add sets
        /// it.
        /// </summary>
        private async void DownloadWorker(object obj)
        {
            // Checked once per pass; after _isRunning is cleared, the loop still finishes the
            // download it is awaiting.
            while (_isRunning)
            {
                var item = _downloadQueue.Fetch();
                if (item == null)
                {
                    _sigDownload.WaitOne();
                    // Short pause after waking, before the queue is fetched again.
                    Thread.Sleep(10);
                }
                else if (!string.IsNullOrEmpty(item.FURL))
                {
                    // Awaiting keeps downloads sequential: the next item is fetched only after
                    // this one's RunAsync completes.
                    await _downloader.RunAsync(item);
                }
            }
        }

        /// <summary>
        /// Works like DownloadWorker, but for _pkgQueue and woken by _sigPkgMgr from the download
        /// handler, so archives are unpacked one at a time.
        /// </summary>
        private async void PackageWorker(object obj)
        {
            while (_isRunning)
            {
                DownloadItem item = _pkgQueue.Fetch();
                if (item == null)
                {
                    _sigPkgMgr.WaitOne();
                    Thread.Sleep(10);
                }
                else
                {
                    await _pkgMgr.RunAsync(item);
                }
            }
        }

        /// <summary>
        /// Writes the bundle's item list, fetches thumbnails, copies the installer beside the items
        /// and opens Explorer on it. It returns Success, or the code of the first step that failed:
        /// Process_MakeXMLFail for the list, Process_MakePackageFail for images or copying.
        /// </summary>
        private ErrorMessageType Packaging()
        {
            List<DownloadItem> historyRecords = new List<DownloadItem>();
            System.Xml.Linq.XDocument xmlDoc = new System.Xml.Linq.XDocument();

            // The header values are fixed; only the elements added below vary from run to run.
            XElement xmlRoot = new XElement("MaxList", new XElement("Head", new XElement("BOMID", "QuavilorUpdateSetupPackage")
                , new XElement("Region", "DNC"), new XElement("OS", "DNC"), new XElement("Language", "DNC")));
            xmlDoc.Add(xmlRoot);
            // Drains every packaged item. An item with no catalog entry of the same CIS and
            // revision is left out of both the list and the thumbnail downloads.
            while (_isRunning)
            {
                DownloadItem item = _historyQueue.Fetch();
                if (item == null) break;
                if (_targetDB.Any(e => item.CIS == e.CIS && item.Rev == e.REV))
                {
                    // First takes the earliest match, so with duplicate CIS and revision entries
                    // only that one is written.
                    var i = _targetDB.First(e => item.CIS == e.CIS && item.Rev == e.REV);
                    // The XElement copy constructor copies the catalog element, so the edits below
                    // leave the catalog's own XML unchanged.
                    XElement xi = new XElement(i.XmlElement);
                    // InstallPath is the item's folder name plus a trailing backslash, relative to
                    // the bundle folder.
                    xi.SetElementValue("InstallPath", GetItemDownloadTargetName(i) + "\\");
                    // OS holds a slash-separated list. When every entry starts with "A" it is
                    // replaced by a fixed value; for example, "A1/A2" is replaced, while "A1/B2"
                    // is kept.
                    if (xi.Element("OS").Value.Split('/').All((os) => os.StartsWith("A")))
                    {
                        xi.SetElementValue("OS", "DONCR");
                    }
                    xmlRoot.Add(xi);
                    historyRecords.Add(item);
                }
            }
            try
            {
                // Information and Hardware entries, in any case, whose CIS does not start with
                // "ORIN" are added as well, unless an element with the same CISCode is already in
                // the list.
                if (_targetDB.Any(e => (e.ItemType.ToUpper() == "INFORMATION" || e.ItemType.ToUpper() == "HARDWARE") && !e.CIS.StartsWith("ORIN")))//Information
                {
                    foreach (var infoItem in _targetDB.Where(e => (e.ItemType.ToUpper() == "INFORMATION" || e.ItemType.ToUpper() == "HARDWARE") && !e.CIS.StartsWith("ORIN")))//Information
                    {
                        XElement xi = new XElement(infoItem.XmlElement);
                        var xmlitems = xmlRoot.Elements("Item").Where(e => e.Element("CISCode").Value == infoItem.CISCode);
                        if (xmlitems == null || xmlitems.Count() <= 0) xmlRoot.Add(xi);
                    }
                }

                // The name is IMGPKG_, then the local time as yyyyMMddHHmmss, then "s.XML". The
                // IMGPKG prefix is also what the installer copy below skips.
                xmlDoc.Save(Path.Combine(_targetPath, $"IMGPKG_{DateTime.Now.ToString("yyyyMMddHHmmss")}s.XML"));
            }
            catch (Exception ex)
            {
                var classNm = MethodBase.GetCurrentMethod().ReflectedType.Name;
                var mtdNm = MethodBase.GetCurrentMethod().Name;
                Log.Warning($"{classNm}>{mtdNm} : {ex.Message}");
                Log.Verbose(ex.StackTrace);
                return ErrorMessageType.Process_MakeXMLFail;
            }

            try
            {
                var imgPath = Path.Combine(_targetPath, "Images");
                if (!Directory.Exists(imgPath)) Directory.CreateDirectory(imgPath);

                // Only items that made it into the list and carry a thumbnail name are fetched.
                foreach (var thumbnail in historyRecords.FindAll(item => !string.IsNullOrEmpty(item.Thumbnail)))//DownloadThumbnails: 
                {
                    // .Result blocks until each image is done. Only an empty string counts as a
                    // failure here, and it is logged without failing the bundle.
                    if (DownloadImage(thumbnail.Thumbnail, imgPath).Result == string.Empty)
                    {
                        Log.Warning("Fail to download :{0}", thumbnail.Thumbnail);
                    }
                }
            }
            catch (Exception ex)
            {
                var classNm = MethodBase.GetCurrentMethod().ReflectedType.Name;
                var mtdNm = MethodBase.GetCurrentMethod().Name;
                Log.Warning($"{classNm}>{mtdNm} : {ex.Message}");
                Log.Verbose(ex.StackTrace);
                return ErrorMessageType.Process_MakePackageFail;
            }

            // WRITE Setup.exe
            try
            {
                // The installer the engine runs in is copied without overwrite, because
                // DirectoryCopy passes false to CopyTo; what its stage added (the medium's item
                // list and images, the engine's data and metadata) stays behind. The single files
                // that follow are copied with overwrite.
                DirectoryInfo installer = new DirectoryInfo(DataSourceManager.Instance.GetAssemblyDirectory());
                // The installer copy goes into a MediaInstaller subfolder; the launcher files
                // below go to the bundle root.
                string bundleInstaller = Directory.CreateDirectory(Path.Combine(_targetPath, "MediaInstaller")).FullName;
                // Files whose names start with IMGPKG, in any case, are left out, such as an item
                // list sitting in the engine's folder.
                foreach (FileInfo file in installer.GetFiles().Where(f => !f.Name.StartsWith("IMGPKG", StringComparison.OrdinalIgnoreCase)))
                    file.CopyTo(Path.Combine(bundleInstaller, file.Name), false);
                string[] staged = { "images", "data", "metadata" };
                // Folder names are compared without case, so "Images" or "DATA" are skipped too.
                foreach (DirectoryInfo dir in installer.GetDirectories().Where(d => !staged.Contains(d.Name, StringComparer.OrdinalIgnoreCase)))
                    DirectoryCopy(dir.FullName, Path.Combine(bundleInstaller, dir.Name), true);
                // Each copy overwrites an earlier file of the same name; a missing source file
                // fails the bundle with Process_MakePackageFail.
                File.Copy(Path.Combine(DataSourceManager.Instance.GetAssemblyDirectory(), "SystemSoftware.exe"), Path.Combine(_targetPath, "SystemSoftware.exe"), true);
                File.Copy(Path.Combine(DataSourceManager.Instance.GetAssemblyDirectory(), "SystemSoftware.exe.config"), Path.Combine(_targetPath, "SystemSoftware.exe.config"), true);
                File.Copy(Path.Combine(DataSourceManager.Instance.GetAssemblyDirectory(), "Serilog.dll"), Path.Combine(_targetPath, "Serilog.dll"), true);
                File.Copy(Path.Combine(DataSourceManager.Instance.GetAssemblyDirectory(), "Serilog.Sinks.PersistentFile.dll"), Path.Combine(_targetPath, "Serilog.Sinks.PersistentFile.dll"), true);
                File.Copy(Path.Combine(DataSourceManager.Instance.GetAssemblyDirectory(), "Serilog.Sinks.File.dll"), Path.Combine(_targetPath, "Serilog.Sinks.File.dll"), true);
            }
            catch (Exception ex)
            {
                var classNm = MethodBase.GetCurrentMethod().ReflectedType.Name;
                var mtdNm = MethodBase.GetCurrentMethod().Name;
                Log.Warning($"{classNm}>{mtdNm} : {ex.Message}");
                Log.Verbose(ex.StackTrace);
                return ErrorMessageType.Process_MakePackageFail;
            }

            try
            {
                // Show the files in a Windows Explorer window; the bundle is made either way.
                string argument = "/select, " + string.Format("{0}", "\"" + Path.Combine(_targetPath, "SystemSoftware.exe") + "\"");
                // Explorer's /select opens the bundle folder with SystemSoftware.exe highlighted;
                // the path is quoted in case it contains spaces.
                Process.Start("Explorer.exe", argument);
            }
            catch (Exception ex)
            {
                Log.Warning($"Cannot show the bundle: {ex.Message}");
            }
            return ErrorMessageType.Success;
        }

        /// <summary>
        /// Copies every file of srcDir into dstDir and, when copySubDirs is set, recurses into each
        /// subfolder. CopyTo with false throws IOException for a file that already exists, which
        /// ends Packaging's copy step with Process_MakePackageFail.
        /// </summary>
        private void DirectoryCopy(string srcDir, string dstDir, bool copySubDirs = true)
        {
            DirectoryInfo sourceDirInfo = new DirectoryInfo(srcDir);
            DirectoryInfo[] subDirs = sourceDirInfo.GetDirectories();

            if (!sourceDirInfo.Exists) Log.Warning("Copydir: Not exist source directory(src: " + srcDir + ", dst: " + dstDir + ")");

            // If the destination directory doesn't exist, create it. 
            if (!Directory.Exists(dstDir))
            {
                Directory.CreateDirectory(dstDir);
            }

            // Get the file contents of the directory to copy.
            FileInfo[] srcFiles = sourceDirInfo.GetFiles();

            foreach (FileInfo srcFile in srcFiles)
            {
                // Create the path to the new copy of the file.
                string targetPath = Path.Combine(dstDir, srcFile.Name);

                // Copy the file. 
                srcFile.CopyTo(targetPath, false);
            }
            // Including subdirectories, copy them in recursive way.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subDir in subDirs)
                {
                    string targetPath = Path.Combine(dstDir, subDir.Name);
                    DirectoryCopy(subDir.FullName, targetPath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Uses the model name, or a fixed default when there is no target system or model name,
        /// and appends (1), (2) and so on until no folder of that name exists. With ModelName "X"
        /// and folders X and X(1) present, it returns the download path joined with X(2).
        /// </summary>
        private string GetTargetPath()
        {
            DirectoryInfo downloadDir = new DirectoryInfo(ConfigManager.Instance.DownloadPath);
            string targetDirName = (_targetSystem != null && !string.IsNullOrEmpty(_targetSystem.ModelName) ? _targetSystem.ModelName : "QuavilorUpdate");
            string totalTargetDirName = targetDirName;
            int i = 1;
            while (downloadDir.GetDirectories(totalTargetDirName).Length != 0) totalTargetDirName = $"{targetDirName}({i++})";
            return Path.Combine(downloadDir.FullName, totalTargetDirName);
        }

        private async Task<string> DownloadImage(string imageFileName, string dstDir)
        {
            return await Task.Run(async () =>
            {
                // The service address comes from the ImageServiceAddress app setting, with a
                // built-in default when it is absent.
                string downloadPath = (System.Configuration.ConfigurationManager.AppSettings["ImageServiceAddress"] ?? "http://imageservice.example/") + $"filedownloader.aspx?type=IMG&filename={imageFileName}";
                try
                {
                    if (!Directory.Exists(dstDir)) Directory.CreateDirectory(dstDir);
                    string sDstPath = Path.Combine(dstDir, imageFileName);
                    // A name such as "..\\x.png" resolves outside dstDir and is refused before any
                    // request is made.
                    if (!IsInsideDirectory(sDstPath, dstDir))
                    {
                        Log.Warning("Image path is outside of the image directory : {0}", imageFileName);
                        return string.Empty;
                    }
                    // An image already present is not downloaded again.
                    if (File.Exists(sDstPath))
                        return $"file:///{sDstPath}";
                    else
                        try
                        {
                            using (var client = new WebClient())
                            {
                                // DownloadFile is synchronous; the surrounding Task.Run keeps it
                                // off the caller's thread.
                                client.DownloadFile(downloadPath, sDstPath);
                                return $"file:///{sDstPath}";
                            }
                        }
                        catch
                        {
                            return string.Empty;
                        }

                }
                catch (Exception ex)
                {
                    Log.Error("Error - DownloadImage : " + ex.Message);
                }
                return imageFileName;
            });
        }

        /// <summary>
        /// A separator is appended to the base so that a sibling folder such as "Images2" does not
        /// pass as inside "Images". The comparison ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string path, string baseDir)
        {
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cancels the token when one exists and the in-flight download, then always runs Cleanup,
        /// including when the run has already finished.
        /// </summary>
        public void CancelAsync()
        {
            if (_cts != null)
            {
                _cts.Cancel();
            }
            _downloader.CancelAsync();
            Cleanup();
        }

        #endregion Public Methods
    }
}
