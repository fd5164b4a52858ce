using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using MediaLauncher;
using Xunit;

namespace QuavilorUpdate3.Tests.Launcher
{
    public class LauncherRuleTests
    {
        private static LocalizedStringManager Load(string text)
        {
            LocalizedStringManager.Instance.Load(new MemoryStream(Encoding.UTF8.GetBytes(text)));
            return LocalizedStringManager.Instance;
        }

        [Fact]
        public void LanguageFileJoinsLinesAndKeepsLaterEquals()
        {
            var strings = Load("header line\n  A = first\nsecond\n\nB=http://x?a=b\n");
            Assert.Equal("first" + Environment.NewLine + "second", strings.GetString("A"));
            Assert.Equal("http://x?a=b", strings.GetString("B"));
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => strings.GetString("header"));
        }

        [Fact]
        public void LanguageFileRejectsDuplicateKeysAndMissingStreams()
        {
            Assert.Throws<ArgumentException>(() => Load("A=1\nA=2\n"));
            Assert.ThrowsAny<ArgumentException>(() => LocalizedStringManager.Instance.Load(null));
        }

        [Theory]
        [InlineData(true, "Pkg01")]
        [InlineData(false, "Disk")]
        public void UpdateXmlRewritesPathsAndEmptySizes(bool pkg, string folder)
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "<MaxList><Item><InstallPath>/build/Disk/Pkg01/</InstallPath><InstallOrgFileSize></InstallOrgFileSize>"
                    + "<InstallFileSize>7</InstallFileSize></Item><Item><InstallPath/><InstallFileSize/></Item></MaxList>");
                Program.UpdateXML(file, pkg);

                XDocument xml = XDocument.Load(file);
                string launcherDir = AppDomain.CurrentDomain.BaseDirectory;
                Assert.Equal(new[] { Path.Combine(launcherDir, folder), "" }, xml.Descendants("InstallPath").Select(e => e.Value));
                Assert.Equal(new[] { "7", "0" }, xml.Descendants("InstallFileSize").Select(e => e.Value));
                Assert.Equal("0", xml.Descendants("InstallOrgFileSize").Single().Value);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
