using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using MediaInstaller.Engine;
using MediaInstaller.Timer;
using MediaInstaller.View;
using MediaInstaller.ViewModel;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.PersistentFile;
using SU3.Data;

namespace MediaInstaller
{
    /// <summary>
    /// The installer the launcher stages and starts: it runs the engine in this process on the
    /// staged medium, shows the main window and joins the page to the engine.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>The folder of MediaInstaller.exe: the staged medium with its IMGPKG XML.</summary>
        public static string AssemblyDirectory
        {
            get { return Path.GetDirectoryName(AssemblyFilePath); }
        }

        public static string AssemblyFilePath
        {
            get { return Uri.UnescapeDataString(new UriBuilder(Assembly.GetExecutingAssembly().EscapedCodeBase).Path); }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quavilor", "QuavilorUpdate3", "log");
            Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.PersistentFile(Path.Combine(logFolder, "SU3MediaInstaller.log"),
                LogEventLevel.Verbose, "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u1}] {Message} {NewLine}", null, 10240000L,
                new LoggingLevelSwitch(LogEventLevel.Information), false, false, null, PersistentFileRollingInterval.Day, true, 10, Encoding.UTF8, null, true).CreateLogger();

            // The launcher staged the medium's IMGPKG XML beside this program and its SU3Media.cfg.
            ConfigManager.Instance.UseMediaDir(AssemblyDirectory);
            ConfigManager.Instance.MediaMode = true;

            SU3TimerMgr.Instance.Start();
            MainProc.Instance.RunAsync();

            var page = new MainPageViewModel();
            MainWindow = new MainWindow(page);
            MainWindow.Show();

            page.CompletePrepareEvent += prepared =>
            {
                // The engine initialized itself when it started; the start asks only for the
                // localized texts, whose reply fills the tabs' titles.
                if (prepared)
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        page.Initialize();
                        page.OnRequestLanguageCommand(null);
                    }));
            };
            page.PrepareClient(AssemblyDirectory);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            MainProc.Instance.Stop();
            SU3TimerMgr.Instance.Stop();
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
