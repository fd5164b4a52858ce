/*
 * Entry point of a launcher that either signals a background Windows service or stages and starts
 * a media installer. Main records the executable's location and culture, then lets HandleArgs act
 * on FORCESTART, LOG and URL-style arguments, and stops there if a force start was sent. Otherwise
 * InitMUI loads localized strings for the culture, and RunClient copies the installer, its images,
 * a rewritten IMG XML file and an optional config into a fresh ProgramData folder before launching
 * the copied installer. Failures are logged through Serilog's static Log, and most of them also
 * show a localized error box.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.PersistentFile;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using System.IO;

namespace MediaLauncher
{
    static class Program
    {
        #region flags
        /// <summary>
        /// Win32 access-right bits for synchronization objects; each *_ALL_ACCESS value combines
        /// the standard required rights, SYNCHRONIZE and the object-specific bits.
        /// </summary>
        [Flags]
        public enum SyncObjectAccess : uint
        {
            DELETE = 0x00010000,
            READ_CONTROL = 0x00020000,
            WRITE_DAC = 0x00040000,
            WRITE_OWNER = 0x00080000,
            SYNCHRONIZE = 0x00100000,

            EVENT_ALL_ACCESS = 0x001F0003,  // STANDARD_RIGHTS_REQUIRED | SYNCHRONIZE | 0x3
            EVENT_MODIFY_STATE = 0x00000002,

            MUTEX_ALL_ACCESS = 0x001F0001,  // STANDARD_RIGHTS_REQUIRED | SYNCHRONIZE | 0x1
            MUTEX_MODIFY_STATE = 0x00000001,

            SEMAPHORE_ALL_ACCESS = 0x001F0003,  // STANDARD_RIGHTS_REQUIRED | SYNCHRONIZE | 0x3
            SEMAPHORE_MODIFY_STATE = 0x00000002,

            TIMER_ALL_ACCESS = 0x001F0003,  // STANDARD_RIGHTS_REQUIRED | SYNCHRONIZE | 0x3
            TIMER_MODIFY_STATE = 0X00000002,
            TIMER_QUERY_STATE = 0X00000001
        }

        /// <summary>
        /// SendEventToService ORs these uint constants directly rather than the enum members.
        /// </summary>
        const uint STANDARD_RIGHTS_REQUIRED = 0x000F0000;
        const uint SYNCHRONIZE = 0x00100000;
        const uint EVENT_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | SYNCHRONIZE | 0x3);
        const uint EVENT_MODIFY_STATE = 0x0002;

        const long ERROR_FILE_NOT_FOUND = 0x2;
        #endregion

        #region system functions
        /// <summary>
        /// Win32 imports for opening, signalling and closing a named event; SetLastError keeps the
        /// Win32 error code readable through Marshal.GetLastWin32Error after a failed call.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("Kernel32.dll", SetLastError = true)]
        static extern bool SetEvent(IntPtr hEvent);

        [DllImport("Kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hHandle);
        #endregion

        /// <summary>
        /// Main assigns this from the running executable's path before anything else, and RunClient
        /// and InstallEngine read its directory, so they must not run before Main sets it.
        /// </summary>
        private static FileInfo _binFileInfo;
        /// <summary>
        /// Culture LCID captured in Main; InitMUI uses only its low byte to choose the language
        /// file.
        /// </summary>
        private static int _lcid;

        /// <summary>
        /// EscapedCodeBase is a file URI, and unescaping UriBuilder.Path turns escapes such as %20
        /// back into real characters before the directory part is split off.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().EscapedCodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Same URI-to-path conversion as AssemblyDirectory, returning the full executable path
        /// that Main wraps in _binFileInfo.
        /// </summary>
        public static string AssemblyFilePath
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().EscapedCodeBase);
                return Uri.UnescapeDataString(uri.Path);
            }
        }

        /// <summary>
        /// Opens the named event in the Global namespace, so it is shared across sessions, and asks
        /// only for SYNCHRONIZE and EVENT_MODIFY_STATE, the rights SetEvent needs; it then signals
        /// the event and releases the handle. If the event is absent or cannot be opened, the
        /// handle is zero and only an error is logged.
        /// </summary>
        private static void SendEventToService()
        {
            IntPtr eventHandle = OpenEvent(SYNCHRONIZE | EVENT_MODIFY_STATE, false, "Global\\SU3ServiceForceStart");

            if (eventHandle != IntPtr.Zero)
            {
                SetEvent(eventHandle);
                CloseHandle(eventHandle);
            }
            else
            {
                Log.Error("Cannot open service event.");
            }
        }

        /// <summary>
        /// Replaces the global Serilog logger on each call. The logger's minimum level is Verbose,
        /// so the LoggingLevelSwitch built from level decides which events reach the daily-rolling
        /// UTF-8 log file under the user's roaming AppData.
        /// </summary>
        public static void SetLogger(LogEventLevel level)
        {
            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quavilor", "QuavilorUpdate3", "log");

            Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.PersistentFile(Path.Combine(logFolder, "SU3SystemSoftware.log"), LogEventLevel.Verbose, "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u1}] {Message} {NewLine}", null, 10240000L, new LoggingLevelSwitch(level), false, false, null, PersistentFileRollingInterval.Day, true, 10, Encoding.UTF8, null, true).CreateLogger();
        }

        private static bool IsServiceExist()
        {
            // Enumerates every installed service and compares the name with string.Equals, which
            // is exact and case-sensitive.
            return ServiceController.GetServices().Any(i => i.ServiceName.Equals("QuavilorUpdateService"));
        }

        /// <summary>
        /// Any exception while creating the controller or reading Status, such as for a missing
        /// service, counts as not running.
        /// </summary>
        private static bool IsServiceRunning()
        {
            try
            {
                ServiceController controller = new ServiceController("QuavilorUpdateService");
                return controller.Status == ServiceControllerStatus.Running;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Start only requests the start, so the status read right afterwards may still be
        /// StartPending, and this can return false for a service that is coming up; start errors
        /// are logged, not thrown.
        /// </summary>
        private static bool StartService()
        {
            try
            {
                ServiceController controller = new ServiceController("QuavilorUpdateService");

                controller.Start();
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Error($"{className}>{methodName} : {ex.Message}");
                Log.Verbose(ex.StackTrace);
            }

            return IsServiceRunning();
        }

        /// <summary>
        /// Returns true only when a force-start signal was sent, which tells Main to exit without
        /// launching the installer.
        /// </summary>
        private static bool HandleArgs(string[] args)
        {
            bool forceStart = false;

            // Each call resets logging to Information, including the recursive call made for a URL
            // argument, so LOG keeps verbose logging only if no later URL argument triggers
            // another reset.
            SetLogger(LogEventLevel.Information);

            foreach (string arg in args)
            {
                // Arguments are upper-cased, so matching is case-insensitive, and each keyword is
                // accepted with or without a leading slash.
                string upper = arg.ToUpper();

                if (upper == "/FORCESTART" || upper == "FORCESTART")
                {
                    // When the service is not installed, FORCESTART is skipped and forceStart
                    // stays false.
                    if (IsServiceExist())
                    {
                        if (!IsServiceRunning())
                        {
                            StartService();
                        }

                        // The event is signalled whether or not StartService reported success.
                        SendEventToService();
                        forceStart = true;
                    }
                }
                else if (upper == "/LOG" || upper == "LOG")
                {
                    SetLogger(LogEventLevel.Verbose);
                }
                else if (upper.StartsWith("SU3ENGINE://"))
                {
                    if (HandleArgs(upper.Substring(12).Split('/')))
                    {
                        return true;
                    }
                }
            }

            return forceStart;
        }


        /// <summary>
        /// Windows Forms expects its UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // InitMUI and RunClient read these fields, so they must be set first.
            _binFileInfo = new FileInfo(AssemblyFilePath);
            _lcid = Thread.CurrentThread.CurrentCulture.LCID;

            if (HandleArgs(args))
            {
                return;
            }

            // Logged at Debug, so these lines reach the file only when LOG raised the level switch
            // to Verbose.
            foreach (string arg in args)
            {
                Log.Debug($"Arg: {arg}");
            }

            // This message is literal English because the localized strings are what failed to
            // load.
            if (!InitMUI())
            {
                MessageBox.Show("Cannot initialize system.", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            RunClient();
        }

        /// <summary>
        /// Looks for any process named SUService whose main module path equals the fixed install
        /// path, compared case-insensitively by upper-casing both sides.
        /// </summary>
        private static bool IsEngineRunning()
        {
            Process[] processes = Process.GetProcessesByName("SUService");

            foreach (Process p in processes)
            {
                if (p.MainModule.FileName.ToUpper() == @"C:\Program Files\Quavilor\QuavilorUpdate\SUService.exe".ToUpper())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches only the immediate subdirectories of the launcher folder and takes the first
        /// SUSetup.msi found in GetDirectories order; msiexec /i then gets that path in quotes so
        /// spaces survive.
        /// </summary>
        private static bool InstallEngine()
        {
            DirectoryInfo[] dirs = _binFileInfo.Directory.GetDirectories();
            FileInfo target = null;

            foreach (DirectoryInfo dir in dirs)
            {
                FileInfo[] files = dir.GetFiles("SUSetup.msi");
                if (files.Length > 0)
                {
                    target = files[0];
                    break;
                }
            }

            if (target == null)
            {
                MessageBox.Show(LocalizedStringManager.Instance.GetString("WARN_SYSTEM_ERROR"),
                    LocalizedStringManager.Instance.GetString("TITLE"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "msiexec.exe";
            startInfo.Arguments = $"/i \"{target.FullName}\"";
            startInfo.UseShellExecute = true;
            Process process = Process.Start(startInfo);
            // Blocks until msiexec exits; true means only that the installer ran, because its exit
            // code is not checked.
            process.WaitForExit();

            return true;
        }

        /// <summary>
        /// Copies subfolders first, depth-first, then this level's files; CopyTo without overwrite
        /// throws if a file already exists at the target.
        /// </summary>
        private static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
            {
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
            }
            foreach (FileInfo file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(target.FullName, file.Name));
            }
        }

        /// <summary>
        /// Stages the installer in a new folder and runs it from there. Steps run in order, and a
        /// failure in any step before the launch ends the method, except the optional config copy,
        /// whose failure is only logged.
        /// </summary>
        private static void RunClient()
        {
            string launcherDir = _binFileInfo.Directory.FullName;
            DirectoryInfo mediaInstallerDir = new DirectoryInfo(Path.Combine(launcherDir, "MediaInstaller"));
            DirectoryInfo imagesDir = new DirectoryInfo(Path.Combine(launcherDir, "Images"));
            // MediaInstaller.exe must exist in the MediaInstaller subfolder before anything is
            // copied.
            bool result = new FileInfo(Path.Combine(mediaInstallerDir.FullName, "MediaInstaller.exe")).Exists;

            if (!result)
            {
                MessageBox.Show(LocalizedStringManager.Instance.GetString("WARN_SYSTEM_ERROR"),
                    LocalizedStringManager.Instance.GetString("TITLE"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A yyyyMMdd folder plus a new GUID gives each launch its own empty target, so
            // repeated launches do not collide with earlier copies.
            DirectoryInfo destinationDir = new DirectoryInfo(Path.Combine(
                Environment.GetEnvironmentVariable("PROGRAMDATA"), "Quavilor", "QuavilorUpdate3",
                DateTime.Now.ToString("yyyyMMdd"), Guid.NewGuid().ToString()));

            try
            {
                if (!destinationDir.Exists)
                {
                    Directory.CreateDirectory(destinationDir.FullName);
                }

                // Copies the contents of MediaInstaller rather than the folder itself, so
                // MediaInstaller.exe lands at the destination root, where the final step starts
                // it.
                CopyFilesRecursively(mediaInstallerDir, destinationDir);
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Error($"{className}>{methodName} : {ex.Message}");
                Log.Verbose(ex.StackTrace);

                MessageBox.Show(LocalizedStringManager.Instance.GetString("WARN_SYSTEM_ERROR"),
                LocalizedStringManager.Instance.GetString("TITLE"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }


            try
            {
                DirectoryInfo imagesDestinationDir = new DirectoryInfo(Path.Combine(destinationDir.FullName, "images"));
                if (!imagesDestinationDir.Exists)
                {
                    Directory.CreateDirectory(imagesDestinationDir.FullName);
                }
                // Falls back to an IMG folder when Images is missing; if IMG is missing too,
                // GetDirectories throws and the catch below reports the error.
                if (!imagesDir.Exists)
                {
                    imagesDir = new DirectoryInfo(Path.Combine(launcherDir, "IMG"));
                }
                CopyFilesRecursively(imagesDir, imagesDestinationDir);
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Error($"{className}>{methodName} : {ex.Message}");
                Log.Verbose(ex.StackTrace);

                MessageBox.Show(LocalizedStringManager.Instance.GetString("WARN_SYSTEM_ERROR"),
                LocalizedStringManager.Instance.GetString("TITLE"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }


            // Only the first matching XML file is used, and finding none ends the launch with an
            // error.
            FileInfo[] imgFiles = _binFileInfo.Directory.GetFiles("IMG*.XML");

            if (imgFiles.Length > 0)
            {
                try
                {
                    bool pkg = imgFiles[0].Name.ToUpper().StartsWith("IMGPKG");
                    // Gives the copy a name starting with IMGPKG: e.g. IMG_A.XML becomes
                    // IMGPKG_A.XML by inserting at index 3, while a name already starting with
                    // IMGPKG in any case is kept.
                    string pkgName = pkg ? imgFiles[0].Name : imgFiles[0].Name.Insert(3, "PKG");

                    File.Copy(imgFiles[0].FullName, Path.Combine(destinationDir.FullName, pkgName));

                    // The pkg flag decides how UpdateXML rebuilds each InstallPath; UpdateXML
                    // catches its own errors, so a failed rewrite does not stop the launch.
                    UpdateXML(Path.Combine(destinationDir.FullName, pkgName), pkg);
                }
                catch (Exception ex)
                {
                    string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                    string methodName = MethodBase.GetCurrentMethod().Name;
                    Log.Error($"{className}>{methodName} : {ex.Message}");
                    Log.Verbose(ex.StackTrace);

                    MessageBox.Show(LocalizedStringManager.Instance.GetString("WARN_SYSTEM_ERROR"),
                    LocalizedStringManager.Instance.GetString("TITLE"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            else
            {
                MessageBox.Show(LocalizedStringManager.Instance.GetString("WARN_SYSTEM_ERROR"),
                LocalizedStringManager.Instance.GetString("TITLE"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The config file is optional, and copying it overwrites any earlier copy in the
            // shared config folder.
            FileInfo[] cfgFiles = _binFileInfo.Directory.GetFiles("SU3Media.cfg");

            if (cfgFiles.Length > 0)
            {
                try
                {
                    DirectoryInfo configDir = new DirectoryInfo(Path.Combine(
                        Environment.GetEnvironmentVariable("PROGRAMDATA"), "Quavilor", "QuavilorUpdate3", "config"));
                    if (!configDir.Exists)
                    {
                        Directory.CreateDirectory(configDir.FullName);
                    }

                    File.Copy(cfgFiles[0].FullName, Path.Combine(configDir.FullName, cfgFiles[0].Name), true);
                }
                catch (Exception ex)
                {
                    string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                    string methodName = MethodBase.GetCurrentMethod().Name;
                    Log.Error($"{className}>{methodName} : {ex.Message}");
                    Log.Verbose(ex.StackTrace);
                }
            }

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = Path.Combine(destinationDir.FullName, "MediaInstaller.exe");
                startInfo.UseShellExecute = true;
                // Started without waiting, so the launcher exits while the copied installer keeps
                // running.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Error($"{className}>{methodName} : {ex.Message}");
                Log.Verbose(ex.StackTrace);

                MessageBox.Show(LocalizedStringManager.Instance.GetString("WARN_SYSTEM_ERROR"),
                LocalizedStringManager.Instance.GetString("TITLE"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        /// <summary>
        /// Masking the LCID with 0xFF keeps the low byte of the primary language ID; e.g. 0x0804
        /// gives 0x04 and 0x080A gives 0x0A. Regional variants of one language therefore share a
        /// file, and unlisted languages fall back to English.
        /// </summary>
        private static bool InitMUI()
        {
            // These are manifest resource names of files embedded in this assembly.
            string muiFile = "MediaLauncher.Resource.eng.mlf";

            switch (_lcid & 0xFF)
            {
                case 0x04://中文
                    muiFile = "MediaLauncher.Resource.chs.mlf";
                    break;
                case 0x0a://西班牙
                    muiFile = "MediaLauncher.Resource.spa_mx.mlf";
                    break;
                case 0x12://韩文
                    muiFile = "MediaLauncher.Resource.kor.mlf";
                    break;
                case 0x16://葡萄牙
                    muiFile = "MediaLauncher.Resource.bra.mlf";
                    break;
                case 0x19:
                    muiFile = "MediaLauncher.Resource.rus.mlf";
                    break;
                default:
                    muiFile = "MediaLauncher.Resource.eng.mlf";
                    break;
            }

            try
            {
                // GetManifestResourceStream returns null for an unknown name, and the StreamReader
                // then throws, so a missing resource, like a duplicate key, ends here as false.
                LocalizedStringManager.Instance.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream(muiFile));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Points each non-empty InstallPath in the copied XML at the launcher's own directory and
        /// sets empty size elements to 0, then saves over the same file.
        /// </summary>
        public static void UpdateXML(string path, bool pkg = true)
        {
            try
            {
                XDocument xDocument = XDocument.Load(path);

                foreach (XElement pathNode in xDocument.Descendants("InstallPath"))
                {
                    if (!string.IsNullOrEmpty(pathNode.Value) && !string.IsNullOrEmpty(AssemblyDirectory))
                    {
                        DirectoryInfo currentPath = new DirectoryInfo(AssemblyDirectory);
                        DirectoryInfo targetPath = new DirectoryInfo(pathNode.Value);

                        // With pkg the old path's last folder name is kept, otherwise its
                        // parent's; e.g. D:\Media\Pack1\data under launcher E:\Launch becomes
                        // E:\Launch\data or E:\Launch\Pack1.
                        DirectoryInfo newPath = new DirectoryInfo(Path.Combine(currentPath.FullName,
                        pkg ? targetPath.Name : targetPath.Parent.Name));

                        pathNode.Value = newPath.FullName;
                    }
                }

                foreach (XElement sizeNode in xDocument.Descendants("InstallOrgFileSize"))
                {
                    if (sizeNode == null)
                    {
                        break;
                    }

                    // Empty size values become "0"; non-empty ones are left as they are.
                    if (string.IsNullOrEmpty(sizeNode.Value))
                    {
                        sizeNode.Value = "0";
                    }
                }

                foreach (XElement sizeNode in xDocument.Descendants("InstallFileSize"))
                {
                    if (sizeNode == null)
                    {
                        break;
                    }

                    if (string.IsNullOrEmpty(sizeNode.Value))
                    {
                        sizeNode.Value = "0";
                    }
                }

                // The file is saved only after all edits, so any exception above leaves it
                // unchanged; errors are logged and not rethrown.
                xDocument.Save(path);
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Log.Error($"{className}>{methodName} : {ex.Message}");
                Log.Verbose(ex.StackTrace);
            }
        }
    }
}
