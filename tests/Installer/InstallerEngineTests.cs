/*
 * Tests the engine half of the installer on a staged medium. One test asks for the driver list
 * over the queues and checks the single item that comes back. The other runs EngineProcess.exe
 * under mono in a process of its own, pointed at the stage, and expects exit code 0 with "alive"
 * as the last line of output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using QuavilorUpdate3.Tests.Engine;
using SU3;
using SU3.CommonInterface;
using SU3.Information;
using Xunit;

namespace QuavilorUpdate3.Tests.Installer
{
    /// <summary>The engine half of the installer, started on a staged medium and talked to on the queues.</summary>
    public class InstallerEngineTests
    {
        [Fact]
        public void EngineListsTheStagedMediumsItems()
        {
            // The second item carries region KR, and the Assert.Single below expects it to stay
            // out of the list.
            string items = EngineRuleTests.Item("AAAAAAAAAAA01", "<SWCate2>Driver</SWCate2><ProcCondition/>") + EngineRuleTests.Item("BBBBBBBBBBB01", region: "KR");
            using (var engine = new StagedEngine(items))
            {
                engine.Send(IPCMessage.RequestDriverList);
                var reply = engine.Receive(IPCMessage.RequestDriverList);

                DriverDisplayName driver = Assert.Single(JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(reply.Content));
                Assert.Equal(IPCStatus.End, reply.Status);
                Assert.Equal(("Item AAAAAAAAAAA01", 42L), (driver.Name, driver.Size));
                Assert.Equal(("AAAAAAAAAAA", "01", SWCate.Driver), (driver.CIS, driver.REV, driver.SWCate));
                Assert.Equal(InstallResultType.INSTALL_AVAILABLE, driver.ResultStatus);
            }
        }

        [Fact]
        public void EngineOutlivesAFullCollectionInAProcessOfItsOwn()
        {
            using (var engine = new StagedEngine(""))
            {
                // EngineProcess.exe is on the stage because StagedEngine copies every .dll, .exe
                // and .exe.config from the test's base directory.
                var run = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(engine.Stage, "EngineProcess.exe") + "\" \"" + engine.Stage + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                // Output is read to its end before the wait, so a full pipe cannot hold the child
                // up.
                string output = run.StandardOutput.ReadToEnd();
                Assert.True(run.WaitForExit(60000));
                Assert.Equal((0, "alive"), (run.ExitCode, output.Trim().Split('\n').Last()));
            }
        }
    }
}
