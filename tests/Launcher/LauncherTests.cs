using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using MediaLauncher;
using Xunit;

namespace QuavilorUpdate3.Tests.Launcher
{
    /// <summary>The launcher run as a user runs it: the built SystemSoftware.exe under Mono beside a media folder.</summary>
    public class LauncherTests
    {
        private static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The launcher and its libraries, beside a MediaInstaller.exe that leaves a mark where it runs.</summary>
        private static string MakeMedium(TempFolder temp, bool withInstaller = true, bool withXml = true)
        {
            string media = temp.Sub("media");
            foreach (string name in new[] { "SystemSoftware.exe", "SystemSoftware.exe.config", "Serilog.dll", "Serilog.Sinks.File.dll", "Serilog.Sinks.PersistentFile.dll" })
            {
                File.Copy(Path.Combine(BuildDir, name), Path.Combine(media, name));
            }
            File.WriteAllText(Path.Combine(temp.Sub("media", "Images"), "shot.png"), "png");
            if (withInstaller)
            {
                string source = Path.Combine(temp.Path, "installer.cs");
                File.WriteAllText(source, "class P { static void Main() { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"/started\", \"\"); } }");
                Process.Start("mcs", $"-out:\"{Path.Combine(temp.Sub("media", "MediaInstaller"), "MediaInstaller.exe")}\" \"{source}\"").WaitForExit();
            }
            if (withXml)
            {
                File.WriteAllText(Path.Combine(media, "IMG01.XML"),
                    @"<MaxList><Item><InstallPath>D:\Build\Disk\Pkg01</InstallPath><InstallOrgFileSize/><InstallFileSize>12</InstallFileSize></Item></MaxList>");
            }
            File.WriteAllText(Path.Combine(media, "SU3Media.cfg"), "{}");
            return media;
        }

        private static string[] Stages(TempFolder temp)
        {
            string root = Path.Combine(temp.Path, "programdata", "Quavilor", "QuavilorUpdate3", DateTime.Now.ToString("yyyyMMdd"));
            return Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
        }

        [Fact]
        public void StagesTheMediumAndStartsTheInstaller()
        {
            using (var temp = new TempFolder())
            {
                string media = MakeMedium(temp);
                var run = temp.RunMono(Path.Combine(media, "SystemSoftware.exe"));

                Assert.True(run.ExitCode == 0, run.Output);
                string stage = Assert.Single(Stages(temp));
                Assert.True(File.Exists(Path.Combine(stage, "images", "shot.png")));
                XDocument xml = XDocument.Load(Path.Combine(stage, "IMGPKG01.XML"));
                Assert.Equal(Path.Combine(media, "Disk"), xml.Descendants("InstallPath").Single().Value);
                Assert.Equal("0", xml.Descendants("InstallOrgFileSize").Single().Value);
                Assert.True(File.Exists(Path.Combine(temp.Path, "programdata", "Quavilor", "QuavilorUpdate3", "config", "SU3Media.cfg")));
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(stage, "started")); i++) System.Threading.Thread.Sleep(100);
                Assert.True(File.Exists(Path.Combine(stage, "started")), "the staged MediaInstaller.exe did not run");
            }
        }

        [Fact]
        public void BrokenMediumStopsAtTheErrorBox()
        {
            using (var temp = new TempFolder())
            {
                // Without a display the box throws instead of waiting, which shows where the run stopped.
                var run = temp.RunMono(Path.Combine(MakeMedium(temp, withInstaller: false), "SystemSoftware.exe"));
                Assert.Contains("MessageBox.Show", run.Output);
                Assert.Empty(Stages(temp));
            }
            using (var temp = new TempFolder())
            {
                var run = temp.RunMono(Path.Combine(MakeMedium(temp, withXml: false), "SystemSoftware.exe"));
                Assert.Contains("MessageBox.Show", run.Output);
                Assert.False(File.Exists(Path.Combine(Assert.Single(Stages(temp)), "started")));
            }
        }

        [Theory]
        [InlineData("/log", "Arg: /log")]
        [InlineData("su3engine://log/x", "Arg: su3engine://log/x")]
        public void LogArgumentWritesVerboseLog(string arg, string expected)
        {
            using (var temp = new TempFolder())
            {
                var run = temp.RunMono(Path.Combine(MakeMedium(temp), "SystemSoftware.exe"), arg);
                Assert.True(run.ExitCode == 0, run.Output);
                string log = File.ReadAllText(Path.Combine(temp.Path, "config", "Quavilor", "QuavilorUpdate3", "log", "SU3SystemSoftware.log"));
                Assert.Contains("[D] " + expected, log);
            }
        }

        [Theory]
        [InlineData(0x0419, "Системное программное обеспечение")]
        [InlineData(0x0804, "系统软件")]
        [InlineData(0x080A, "Software del sistema")]
        [InlineData(0x0412, "시스템 소프트웨어")]
        [InlineData(0x0416, "Software do sistema")]
        [InlineData(0x0407, "System Software")]
        public void LanguageFollowsTheRegionalCulture(int lcid, string title)
        {
            Type program = typeof(LocalizedStringManager).Assembly.GetType("MediaLauncher.Program");
            program.GetField("_lcid", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, lcid);
            Assert.True((bool)program.GetMethod("InitMUI", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            Assert.Equal(title, LocalizedStringManager.Instance.GetString("TITLE"));
            Assert.False(string.IsNullOrEmpty(LocalizedStringManager.Instance.GetString("WARN_SYSTEM_ERROR")));
        }
    }
}
