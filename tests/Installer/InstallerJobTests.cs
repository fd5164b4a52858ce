/*
 * Drives the installer's jobs through StagedEngine, with each test staging its items, sending
 * requests and reading replies by id and status. Drivers, Status and StatusOnceLoaded wrap the
 * list and status requests, StartAsApp replays the start handshake, and Config reads SU3Media.cfg
 * from the temporary PROGRAMDATA that StagedEngine sets. Each Installable item runs
 * PKG/install.sh, which sleeps and then touches <cis>.done, so the .done files on the stage show
 * which items really ran. Replies that don't match a Receive call stay buffered in EngineHost, so
 * a later Receive can still take an earlier progress report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SU3;
using SU3.CommonInterface;
using SU3.Information;
using Xunit;

namespace QuavilorUpdate3.Tests.Installer
{
    /// <summary>
    /// The installer's jobs, with the test in the view model's place: it sends what the main page
    /// sends, as it sends it, and reads the engine's replies.
    /// </summary>
    public class InstallerJobTests
    {
        /// <summary>
        /// Serializes with the same JsonConverter the tests use to read the replies.
        /// </summary>
        internal static string Json<T>(T value)
        {
            return JsonConverter<T>.Instance.Serialize(value);
        }

        /// <summary>
        /// Takes the list reply with any status, waiting up to Receive's default 30 seconds.
        /// </summary>
        internal static List<DriverDisplayName> Drivers(StagedEngine engine)
        {
            engine.Send(IPCMessage.RequestDriverList);
            return JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(engine.Receive(IPCMessage.RequestDriverList).Content);
        }

        private static EngineStatus Status(StagedEngine engine)
        {
            engine.Send(IPCMessage.CheckStatus);
            // The engine answers CheckStatus under one of two message ids. EngineIdle gets a 300
            // ms look first, then EngineRunning gets up to 30 seconds. Either reply carries a
            // serialized EngineStatus.
            var reply = engine.Host.Receive((int)IPCMessage.EngineIdle, -1, 300) ?? engine.Host.Receive((int)IPCMessage.EngineRunning, -1, 30000);
            return JsonConverter<EngineStatus>.Instance.Deserialize(reply[0]);
        }

        [Fact]
        public void InstallAllRunsEachItemAndReportsItsResult()
        {
            // Two items, so the End reply has to carry a result for each of them.
            using (var engine = new StagedEngine(StagedEngine.Installable("AAAAAAAAAAA01") + StagedEngine.Installable("BBBBBBBBBBB01")))
            {
                List<Guid> all = Drivers(engine).Select(d => d.Guid).ToList();
                engine.Send(IPCMessage.RequestInstallItem, Json(all));

                // At least one progress report comes before the end. Its content is the list of
                // install items, not the drivers.
                Assert.NotEmpty(JsonConverter<List<InstallItemInfo>>.Instance.Deserialize(engine.Receive(IPCMessage.RequestInstallItem, IPCStatus.InProgress).Content));
                var done = engine.Receive(IPCMessage.RequestInstallItem, IPCStatus.End);
                var results = JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(done.Content);
                Assert.Equal(2, results.Count);
                Assert.All(results, r => Assert.Equal(InstallResultType.INSTALLED, r.ResultStatus));
                Assert.True(File.Exists(Path.Combine(engine.Stage, "PKG", "AAAAAAAAAAA01.done")) && File.Exists(Path.Combine(engine.Stage, "PKG", "BBBBBBBBBBB01.done")));
                // Both jobs are done, so the engine should settle back to IDLE once it leaves
                // BUSY.
                Assert.Equal(EngineStatus.IDLE, StatusOnceLoaded(engine));
            }
        }
    
        /// <summary>
        /// Reads the media config straight from disk, so the assertions see what the engine saved
        /// rather than what it holds in memory.
        /// </summary>
        private static JObject Config(StagedEngine engine)
        {
            return JObject.Parse(File.ReadAllText(engine.ConfigFile));
        }

        /// <summary>
        /// Polls every 100 ms while the engine reports BUSY, for up to 30 seconds. Each poll is a
        /// full Status round trip. After the timeout it returns the last status, which may still be
        /// BUSY.
        /// </summary>
        private static EngineStatus StatusOnceLoaded(StagedEngine engine)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            EngineStatus status;
            while ((status = Status(engine)) == EngineStatus.BUSY && watch.ElapsedMilliseconds < 30000)
                System.Threading.Thread.Sleep(100);
            return status;
        }

        /// <summary>
        /// The installer's start as App makes it: the handshake, then what the main page sends once
        /// joined, Initialize's status request and the start's language request for the tabs'
        /// titles. The engine initialized itself when it started, so the start's own request
        /// changes neither the status nor the boot time that initialization saved.
        /// </summary>
        private static (string Language, EngineStatus Status) StartAsApp(StagedEngine engine)
        {
            // The handshake payload is the stage path plus a fresh GUID, and the engine must echo
            // it back unchanged.
            string sent = Json(new List<string> { engine.Stage, Guid.NewGuid().ToString() });
            engine.Send(IPCMessage.InitializeClientInfo, sent);
            Assert.Equal(sent, engine.Receive(IPCMessage.InitializeClientInfo).Content);
            // This language request carries a JSON-serialized string, while the one below sends
            // the raw string. Both must name the same language.
            engine.Send(IPCMessage.RequestLanguage, Json(Guid.NewGuid().ToString()));
            string language = engine.Receive(IPCMessage.RequestLanguage).Content;

            EngineStatus status = StatusOnceLoaded(engine);
            // Read as a nullable value, so a config without LastBootUpTime gives null instead of
            // failing. Both sides of the check below then match as null.
            DateTime? boot = (DateTime?)Config(engine)["LastBootUpTime"];
            engine.Send(IPCMessage.RequestLanguage, Guid.NewGuid().ToString());
            Assert.Equal(language, engine.Receive(IPCMessage.RequestLanguage).Content);
            // Status and boot time are compared together, after the second language request has
            // been answered.
            Assert.Equal((status, boot), (StatusOnceLoaded(engine), (DateTime?)Config(engine)["LastBootUpTime"]));
            return (language, status);
        }

        [Fact]
        public void HandshakeAnswersTheClientAndNamesItsLanguage()
        {
            using (var engine = new StagedEngine(StagedEngine.Installable("AAAAAAAAAAA01")))
            {
                var start = StartAsApp(engine);
                // The language must be the name of a Language enum member. LoadLanguage then loads
                // that resource inside the engine's AppDomain and looks up the title key.
                Assert.Contains(start.Language, Enum.GetNames(typeof(Language)));
                Assert.Equal("Quavilor Update", engine.Host.LoadLanguage(start.Language, "Main_Title_AppName"));
                Assert.Equal(EngineStatus.IDLE, start.Status);
                Assert.Single(Drivers(engine));
            }
        }

        [Fact]
        public void FirstRunPagesStoreTheirValuesAndTheStatusMovesOn()
        {
            // With config null, no SU3Media.cfg is written, so the engine starts on the first-run
            // path with no EULA value.
            using (var engine = new StagedEngine(StagedEngine.Installable("AAAAAAAAAAA01"), config: null))
            {
                Assert.Equal(EngineStatus.NEED_EULA, StatusOnceLoaded(engine));
                engine.Send(IPCMessage.SetEULA, Json("Y"));
                engine.Receive(IPCMessage.SetEULA);
                // InitializeEngine follows each page so the engine works its status out again from
                // the new value.
                engine.Send(IPCMessage.InitializeEngine);
                engine.Receive(IPCMessage.InitializeEngine);
                // The serial number comes while the replies still re-initialize the engine; the
                // tutorial's reply returns straight to stand-by.
                Assert.Equal(EngineStatus.NEED_SERIALNUMBER, StatusOnceLoaded(engine));

                engine.Send(IPCMessage.SetSerialNumber, Json("SN-1234"));
                // SetSerialNumber's reply carries the text "true" with status End.
                Assert.Equal(("true", IPCStatus.End), engine.Receive(IPCMessage.SetSerialNumber));
                engine.Send(IPCMessage.InitializeEngine);
                engine.Receive(IPCMessage.InitializeEngine);
                Assert.Equal(EngineStatus.NEED_TUTORIAL, StatusOnceLoaded(engine));

                engine.Send(IPCMessage.SetTutorial, Json("20261213T120000"));
                engine.Receive(IPCMessage.SetTutorial);
                Assert.Equal(EngineStatus.IDLE, StatusOnceLoaded(engine));

                JObject config = Config(engine);
                // All three first-run values must have reached the config file.
                Assert.Equal(("Y", "20261213T120000", "SN-1234"), ((string)config["CheckEULA"], (string)config["Tutorial"], (string)config["SerialNumber"]));
                Assert.Single(Drivers(engine));
            }
        }

        [Fact]
        public void DetailCarriesTheItemsScreenshots()
        {
            // Only two screenshots are added, which leaves the detail's third slot empty in the
            // check below.
            string item = StagedEngine.Installable("AAAAAAAAAAA01").Replace("<ProcCondition/>", "<ProcCondition/><Screenshot1>one.png</Screenshot1><Screenshot2>two.png</Screenshot2>");
            using (var engine = new StagedEngine(item))
            {
                DriverDisplayName driver = Drivers(engine).Single();
                // The detail request carries a DriverDisplayName with only its Guid set.
                engine.Send(IPCMessage.RequestDriverDetail, Json(new DriverDisplayName { Guid = driver.Guid }));
                ItemDetailInfo detail = JsonConverter<ItemDetailInfo>.Instance.Deserialize(engine.Receive(IPCMessage.RequestDriverDetail).Content);

                Assert.Equal((driver.Guid, "AAAAAAAAAAA", "01", 42L), (detail.Guid, detail.CIS, detail.REV, detail.Size));
                Assert.Equal(new[] { "one.png", "two.png", "" }, detail.ScreenShot);
            }
        }

        [Fact]
        public void FailedItemsComeBackAsAListWithTheirError()
        {
            // One installer cannot start, the other ends with a failure code.
            using (var engine = new StagedEngine(StagedEngine.Installable("AAAAAAAAAAA01", installFile: "/nonexistent/tool") + StagedEngine.Installable("BBBBBBBBBBB01", installFile: "/bin/false")))
            {
                engine.Send(IPCMessage.RequestInstallItem, Json(Drivers(engine).Select(d => d.Guid).ToList()));
                // Both items fail, so the final reply comes with status Error rather than End, and
                // its content is still the list of items.
                var done = engine.Receive(IPCMessage.RequestInstallItem, IPCStatus.Error);

                List<DriverDisplayName> all = JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(done.Content);
                Assert.Equal(2, all.Count);
                Assert.All(all, f => Assert.Equal(ErrorMessageType.Process_Error, f.ErrorType));
                DriverDisplayName failed = all[0];
                // Polls the job store file for up to 10 seconds until the failed item's GUID no
                // longer appears in it.
                Assert.True(SpinWait.SpinUntil(() => !File.ReadAllText(engine.MetadataFile("InstallInfo.db")).Contains(failed.Guid.ToString()), 10000), "the failed job stays in the job store");
            }
        }

        [Fact]
        public void RebootNeededThenResumeFinishesTheJob()
        {
            // "/REBOOT" goes in as InstallPara2, so the finished item leaves the job waiting for a
            // restart.
            using (var engine = new StagedEngine(StagedEngine.Installable("AAAAAAAAAAA01", para2: "/REBOOT")))
            {
                Guid guid = Drivers(engine).Single().Guid;
                engine.Send(IPCMessage.RequestInstallItem, Json(new List<Guid> { guid }));
                var reboot = engine.Receive(IPCMessage.RequestInstallItem, IPCStatus.Reboot);
                Assert.Equal(InstallStatus.BulkInstalled, JsonConverter<List<InstallItemInfo>>.Instance.Deserialize(reboot.Content).Single().Status);
                // Checked at once rather than through StatusOnceLoaded, since NEED_REBOOT should
                // already be set when the Reboot reply arrives.
                Assert.Equal(EngineStatus.NEED_REBOOT, Status(engine));

                // Restart unloads the domain and starts a new one on the same stage and
                // PROGRAMDATA. The job store under the stage's metadata folder is still there.
                engine.Restart();
                Assert.Equal(EngineStatus.NEED_RESUME, StartAsApp(engine).Status);
                // The start's status request and the main page's list request, both answered
                // before the client looks: it takes the replies in the order they were sent.
                engine.Send(IPCMessage.CheckStatus);
                engine.Send(IPCMessage.RequestDriverList);
                // The pause lets both replies reach the client queue. TakeIds dequeues from it
                // directly and skips EngineHost's buffer of replies that were set aside.
                Thread.Sleep(500);
                // In NEED_RESUME the status request is answered under EngineRunning, and it must
                // come before the list reply.
                Assert.Equal(new[] { (int)IPCMessage.EngineRunning, (int)IPCMessage.RequestDriverList }, engine.Host.TakeIds(2, 30000));
                engine.Send(IPCMessage.RequestResumeInstallItem);
                var done = engine.Receive(IPCMessage.RequestResumeInstallItem, IPCStatus.End);

                Assert.Equal(InstallResultType.INSTALLED, JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(done.Content).Single().ResultStatus);
                Assert.Equal(EngineStatus.IDLE, StatusOnceLoaded(engine));
                // Polls the job store for up to 10 seconds until the resumed job's GUID is gone
                // from it.
                Assert.True(SpinWait.SpinUntil(() => !File.ReadAllText(engine.MetadataFile("InstallInfo.db")).Contains(guid.ToString()), 10000), "the finished job stays in the job store");
            }
        }

        [Fact]
        public void ResumeDropsJobsOfUnknownItemsAndCanRunAgain()
        {
            using (var engine = new StagedEngine(StagedEngine.Installable("AAAAAAAAAAA01")))
            {
                // The engine runs and answers here before the restart, and the test relies on that
                // run having made the metadata folder that the write below goes into.
                Drivers(engine);
                engine.Restart();
                // A job left from a medium that no longer lists its item.
                string stranger = Guid.NewGuid().ToString();
                // A hand-written job store holding one BulkInstalled job at the Process stage, for
                // a CIS the staged medium does not list.
                File.WriteAllText(engine.MetadataFile("InstallInfo.db"), "{\"data\":[{\"id\":\"" + stranger + "\",\"cis\":\"ZZZZZZZZZZZ\",\"rev\":\"01\",\"stage\":\"Process\",\"status\":\"BulkInstalled\",\"cmdSeq\":1}]}");
                engine.Restart();
                // The stray job alone is enough to put the engine into NEED_RESUME.
                Assert.Equal(EngineStatus.NEED_RESUME, StatusOnceLoaded(engine));

                // Resume runs twice. Both runs must end with an empty result list, which shows
                // that dropping the unknown job doesn't leave the engine unable to resume again.
                for (int i = 0; i < 2; i++)
                {
                    engine.Send(IPCMessage.RequestResumeInstallItem);
                    Assert.Empty(JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(engine.Receive(IPCMessage.RequestResumeInstallItem, IPCStatus.End).Content));
                }
                Assert.DoesNotContain(stranger, File.ReadAllText(engine.MetadataFile("InstallInfo.db")));
            }
        }

        [Fact]
        public void CancelOneAndCancelAllStopQueuedItems()
        {
            // The first item sleeps 3 seconds, which keeps it running while the other two wait
            // behind it.
            string items = StagedEngine.Installable("AAAAAAAAAAA01", seconds: 3) + StagedEngine.Installable("BBBBBBBBBBB01") + StagedEngine.Installable("CCCCCCCCCCC01");
            using (var engine = new StagedEngine(items))
            {
                List<Guid> all = Drivers(engine).Select(d => d.Guid).ToList();
                engine.Send(IPCMessage.RequestInstallItem, Json(all));
                // Cancel once every item has reached the install stage: the first one runs, the
                // others wait their turn.
                while (JsonConverter<List<InstallItemInfo>>.Instance.Deserialize(engine.Receive(IPCMessage.RequestInstallItem, IPCStatus.InProgress).Content)
                    .Count(i => i.Stage == InstallStage.Process) < 3)
                {
                }
                // A short pause before cancelling, once all three report the Process stage.
                Thread.Sleep(300);
                // Cancels the third item on its own, then cancels everything left. Each cancel
                // waits for its own reply.
                engine.Send(IPCMessage.CancelInstall, Json(all[2]));
                engine.Receive(IPCMessage.CancelInstall);
                engine.Send(IPCMessage.CancelAll);
                engine.Receive(IPCMessage.CancelAll);

                var done = engine.Receive(IPCMessage.RequestInstallItem, IPCStatus.End);
                // Only the item that was already running finishes and shows up in the result.
                Assert.Equal(new[] { all[0] }, JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(done.Content).Select(d => d.Guid));
                // No cancelled item comes back in a later progress report.
                List<InstallItemInfo> last = null;
                string[] report;
                // Drains every buffered and late progress report, giving each one up to 50 ms. It
                // keeps the last one, which must list only the first item.
                while ((report = engine.Host.Receive((int)IPCMessage.RequestInstallItem, (int)IPCStatus.InProgress, 50)) != null)
                    last = JsonConverter<List<InstallItemInfo>>.Instance.Deserialize(report[0]);
                Assert.Equal(new[] { all[0] }, last.Select(i => i.Guid));
                // Only the first item's install.sh got as far as touching its .done file.
                Assert.Equal(new[] { true, false, false }, new[] { "AAAAAAAAAAA01", "BBBBBBBBBBB01", "CCCCCCCCCCC01" }.Select(c => File.Exists(Path.Combine(engine.Stage, "PKG", c + ".done"))));
            }
        }

        [Fact]
        public void LowBatteryStopsTheInstall()
        {
            using (var engine = new StagedEngine(StagedEngine.Installable("AAAAAAAAAAA01")))
            {
                List<Guid> all = Drivers(engine).Select(d => d.Guid).ToList();
                // Host runs inside the engine's AppDomain, so replacing ReadPowerStatus there
                // makes the engine see mains offline with a low battery.
                engine.Host.SetLowBattery();
                engine.Send(IPCMessage.RequestInstallItem, Json(all));

                var progress = JsonConverter<List<InstallItemInfo>>.Instance.Deserialize(engine.Receive(IPCMessage.RequestInstallItem, IPCStatus.InProgress).Content).Single();
                // In this report the Percentage field carries the error code instead of a
                // percentage.
                Assert.Equal((InstallStage.End, InstallStatus.Error, (int)ErrorMessageType.System_LowBattery), (progress.Stage, progress.Status, progress.Percentage));
                string content = engine.Receive(IPCMessage.RequestInstallItem, IPCStatus.Error).Content;
                // The Error reply's content is a serialized ErrorMessageType, not a list. Read as
                // a driver list it comes back null.
                Assert.Null(JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(content));
                Assert.Equal(ErrorMessageType.System_LowBattery, JsonConverter<ErrorMessageType>.Instance.Deserialize(content));
                Assert.False(File.Exists(Path.Combine(engine.Stage, "PKG", "AAAAAAAAAAA01.done")));
            }
        }

        [Fact]
        public void SettingsSwitchesReachTheConfig()
        {
            // No items are needed; only the settings requests and the config file are exercised.
            using (var engine = new StagedEngine(""))
            {
                // The switch values go out as JSON strings "N" and "Y", and the config stores them
                // as those same strings.
                engine.Send(IPCMessage.SetAutoUpdate, Json("N"));
                engine.Receive(IPCMessage.SetAutoUpdate);
                engine.Send(IPCMessage.SetNotification, Json("Y"));
                engine.Receive(IPCMessage.SetNotification);

                JObject config = Config(engine);
                Assert.Equal(("N", "Y"), ((string)config["AutoUpdate"], (string)config["Notification"]));
            }
        }
}
}
