using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Quavilor.Support.IO.Log;
using Quavilor.Support.Security.CRC;
using Quavilor.Support.Windows.Tools;
using Xunit;

namespace QuavilorUpdate3.Tests.Support
{
    public class SupportTests
    {
        [Fact]
        public void Crc16MatchesTheCheckValue()
        {
            // Reflected 0x1021 from 0 is 0x2189 on "123456789"; the final inversion gives 0xDE76.
            Assert.Equal(unchecked((short)0xDE76), CRC16.Compute("123456789"));
            Assert.Equal(CRC16.Compute("123456789"), CRC16.Compute(new MemoryStream(Encoding.ASCII.GetBytes("123456789"))));

            // The static overloads share one register: callers on other threads still get their own sums.
            byte[] zeros = new byte[4096];
            short zerosSum = CRC16.Compute(zeros);
            Assert.True(Enumerable.Range(0, 4000).AsParallel().All(i => i % 2 == 0 ? CRC16.Compute("123456789") == unchecked((short)0xDE76) : CRC16.Compute(zeros) == zerosSum));
        }

        [Fact]
        public void LoggerWritesRecordsByTypeAndTagsTheCaller()
        {
            using (var temp = new TempFolder())
            {
                string path = Path.Combine(temp.Path, "log", "support.log");
                using (var logger = new Logger(path))
                {
                    logger.AddHeader("HEAD");
                    logger.Warning("careful");
                    logger.Append(LogType.FAULT, "broken");
                    ALogWriter.SetLogger(logger);
                    ALogWriter.Info("through the writer");
                }
                ALogWriter.SetLogger(null);

                System.Threading.SpinWait.SpinUntil(() => File.ReadAllText(path).EndsWith("through the writer]\r\n"), 5000);
                string[] lines = File.ReadAllText(path).Split(new[] { "\r\n" }, StringSplitOptions.None);
                Assert.Equal("HEAD", lines[0]);
                Assert.Matches(@"^\[0\]\[ \d+:\d+\.\d+\.\d+\]\[WARNING\]\[.+:LoggerWritesRecordsByTypeAndTagsTheCaller:careful\]$", lines[2]);
                Assert.Matches(@"^\[1\].*\[FAULT\]\[.+:LoggerWritesRecordsByTypeAndTagsTheCaller:broken\]$", lines[3]);
                Assert.Matches(@"^\[2\].*\[INFO\]\[.+:LoggerWritesRecordsByTypeAndTagsTheCaller:through the writer\]$", lines[4]);

                // A logger that is never disposed does not keep its process from ending.
                var run = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EngineProcess.exe") + "\" logger \"" + Path.Combine(temp.Path, "open.log") + "\"") { UseShellExecute = false });
                bool ended = run.WaitForExit(20000);
                if (!ended)
                    run.Kill();
                Assert.True(ended);
            }
        }

        [Fact]
        public void ToolRunsWithItsArgumentsAndKeepsOutputAndExitCode()
        {
            using (var temp = new TempFolder())
            {
                string script = Path.Combine(temp.Path, "tool.sh");
                File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"args: $*\"\nsleep \"${SLEEP:-0}\"\nexit 3\n");
                System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();

                var reagentc = new REAgentC { ExecPath = script };
                reagentc.SetOSImage("R:/os.wim", 2, "T:/Windows");
                Assert.Equal(3, reagentc.ExitCode);
                Assert.Equal("args: /setosimage /path R:/os.wim /index 2 /target T:/Windows", reagentc.Output.Trim());

                var sfc = new Sfc { ExecPath = script };

                Assert.Throws<ArgumentNullException>(() => sfc.Exec("", false));
                Assert.Equal(-1, sfc.ExitCode);
                Assert.Equal("Not executed", sfc.Output);

                // A run that outlasts the timeout is stopped and reports no exit code.
                Environment.SetEnvironmentVariable("SLEEP", "20");
                typeof(CmdToolBase).GetField("_timeout", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sfc, 500);
                var started = DateTime.Now;
                sfc.Exec("C:", false);
                Environment.SetEnvironmentVariable("SLEEP", null);
                Assert.Equal(-1, sfc.ExitCode);
                Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(15));
            }
        }
    }
}
