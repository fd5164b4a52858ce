/*
 * Drives the engine over IPC through StagedEngine. Each test sends a request message and reads
 * replies filtered by message and status, while a ServerStandIn serves package files and the
 * models.txt list out of its Data folder. Items are staged as XML whose FURL points at a file the
 * server holds, and Config gives each engine its own downloads folder. The tests cover single
 * downloads and opening them, cancelling, model search, bulk model bundles with their CRC check,
 * an unreachable server and the settings report. Large server files are deleted only after the
 * engine has been disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using QuavilorUpdate3.Tests.Engine;
using SU3;
using SU3.CommonInterface;
using SU3.Data;
using SU3.Information;
using Xunit;
using static QuavilorUpdate3.Tests.Installer.InstallerJobTests;

namespace QuavilorUpdate3.Tests.Installer
{
    /// <summary>
    /// The download center's jobs, from the main page's requests through the engine to the
    /// servers' stand-in and back.
    /// </summary>
    public class DownloadCenterTests
    {
        /// <summary>
        /// Builds an engine config with the EULA accepted, the tutorial stamp set and a serial
        /// number. DownloadPath is inserted as a JSON value through Json, not as raw text.
        /// </summary>
        private static string Config(string downloads)
        {
            return "{\"CheckEULA\":\"Y\",\"Tutorial\":\"20261213T120000\",\"SerialNumber\":\"SN-TEST\",\"DownloadPath\":" + Json(downloads) + "}";
        }

        /// <summary>
        /// The archive is created with leaveOpen true and disposed before ToArray. Disposing it is
        /// what writes the zip's closing directory into the stream, and the stream must still be
        /// readable at that point.
        /// </summary>
        private static byte[] Zip(string entry, string text)
        {
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                {
                    writer.Write(text);
                }
                return memory.ToArray();
            }
        }

        [Fact]
        public void DownloadOneDriverIntoTheDownloadFolderAndOpenIt()
        {
            using (var server = new ServerStandIn())
            {
                byte[] package = Zip("setup.sh", "echo setup");
                string item = StagedEngine.Installable("AAAAAAAAAAA01").Replace("<ProcCondition/>", "<ProcCondition/><FURL>" + server.File("pkg01.zip", package) + "</FURL>");
                string downloads = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "qu3-dl-" + Guid.NewGuid().ToString("N"))).FullName;
                using (var engine = new StagedEngine(item, Config(downloads), server.Base))
                {
                    DriverDisplayName driver = Drivers(engine).Single();
                    // Opening a download before anything has been downloaded is an error.
                    engine.Send(IPCMessage.RequestOpenSingleDownload, Json(driver.Guid));
                    Assert.Equal(IPCStatus.Error, engine.Receive(IPCMessage.RequestOpenSingleDownload).Status);

                    var request = new DownloadSWReqParam { Id = driver.Guid, SW = new List<DriverDisplayName> { new DriverDisplayName { Guid = driver.Guid, CIS = driver.CIS, REV = driver.REV } } };
                    // The request is sent as InProgress and answered with progress messages, then
                    // one End message carrying the request Id.
                    engine.Send(IPCMessage.RequestSingleDownload, Json(request), IPCStatus.InProgress);
                    DownloadSWProgress progress = JsonConverter<DownloadSWProgress>.Instance.Deserialize(engine.Receive(IPCMessage.RequestSingleDownload, IPCStatus.InProgress).Content);
                    Assert.Equal((driver.Guid, "AAAAAAAAAAA01"), (progress.ReqId, progress.ItemInfo.CISCode));
                    Assert.Equal(driver.Guid, JsonConverter<DownloadSWRespParam>.Instance.Deserialize(engine.Receive(IPCMessage.RequestSingleDownload, IPCStatus.End).Content).Id);

                    // The package lands unchanged as the single file in the downloads folder; it
                    // is not unpacked there.
                    string file = Assert.Single(Directory.GetFiles(downloads));
                    Assert.Equal(package, File.ReadAllBytes(file));
                    engine.Send(IPCMessage.RequestOpenSingleDownload, Json(driver.Guid));
                    Assert.Equal(IPCStatus.End, engine.Receive(IPCMessage.RequestOpenSingleDownload).Status);

                    // A download that cannot be put where the file was (a folder took its name) ends in an error.
                    File.Delete(file);
                    // Putting a folder where the file was makes the second download unable to
                    // write its file.
                    Directory.CreateDirectory(file);
                    engine.Send(IPCMessage.RequestSingleDownload, Json(request), IPCStatus.InProgress);
                    Assert.Equal(ErrorMessageType.Process_Error, JsonConverter<ErrorMessageType>.Instance.Deserialize(engine.Receive(IPCMessage.RequestSingleDownload, IPCStatus.Error).Content));
                }
            }
        }

        [Fact]
        public void CancelledDownloadEndsAsCancelledLeavesNothingBehindAndTheServerServesOn()
        {
            using (var server = new ServerStandIn())
            {
                // 200 MiB of zeros keeps the download running long enough for the cancel to arrive
                // mid-transfer.
                string item = StagedEngine.Installable("AAAAAAAAAAA01").Replace("<ProcCondition/>", "<ProcCondition/><FURL>" + server.File("big.zip", new byte[200 * 1024 * 1024]) + "</FURL>");
                string downloads = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "qu3-dl-" + Guid.NewGuid().ToString("N"))).FullName;
                using (var engine = new StagedEngine(item, Config(downloads), server.Base))
                {
                    DriverDisplayName driver = Drivers(engine).Single();
                    var request = new DownloadSWReqParam { Id = driver.Guid, SW = new List<DriverDisplayName> { new DriverDisplayName { Guid = driver.Guid, CIS = driver.CIS, REV = driver.REV } } };
                    engine.Send(IPCMessage.RequestSingleDownload, Json(request), IPCStatus.InProgress);
                    // The first progress message shows the download has started before the cancel
                    // is sent.
                    engine.Receive(IPCMessage.RequestSingleDownload, IPCStatus.InProgress);
                    engine.Send(IPCMessage.CancelDownload, Json(driver.Guid));
                    engine.Receive(IPCMessage.CancelDownload);

                    // Not a finished download: the request ends with the cancel, and its row's last report ends it as cancelled.
                    Assert.Equal(ErrorMessageType.Cancel, JsonConverter<ErrorMessageType>.Instance.Deserialize(engine.Receive(IPCMessage.RequestSingleDownload, IPCStatus.Error).Content));
                    // Progress reports may still be queued, so they are read until the one with
                    // stage None, which carries the final status.
                    DownloadSWProgress last;
                    do last = JsonConverter<DownloadSWProgress>.Instance.Deserialize(engine.Receive(IPCMessage.RequestSingleDownload, IPCStatus.InProgress).Content);
                    while (last.Stage != DownloadStage.None);
                    Assert.Equal((driver.Guid, InstallStatus.Cancel), (last.ReqId, last.ItemInfo.Status));
                    // The partial file does not remain in the downloads folder.
                    Assert.Empty(Directory.GetFiles(downloads));

                    // A model search after the cancel shows the server still answers.
                    File.WriteAllText(Path.Combine(server.Data, "models.txt"), "NB-9000X|NB9000X01|WIN11X64\n");
                    engine.Send(IPCMessage.RequestModelListByKeyword, "NB-9000");
                    Assert.Equal(new[] { "NB-9000X" }, JsonConverter<List<string>>.Instance.Deserialize(engine.Receive(IPCMessage.RequestModelListByKeyword).Content));
                }
                // The large file is removed once the engine is disposed and the transfer is over.
                File.Delete(Path.Combine(server.Data, "files", "big.zip"));
            }
        }

        [Fact]
        public void ModelSearchGivesModelsTheirOSListAndCode()
        {
            using (var server = new ServerStandIn())
            using (var engine = new StagedEngine("", server: server.Base))
            {
                // Each line of models.txt holds a name, a code and a comma-separated OS list,
                // separated by bars.
                File.WriteAllText(Path.Combine(server.Data, "models.txt"), "NB-9000X|NB9000X01|WIN10X64,WIN11X64\nNB-9000Y|NB9000Y01|WIN11X64\nTAB-3|TAB301|WIN11X64\n");

                // The main page sends keywords of five characters or more.
                engine.Send(IPCMessage.RequestModelListByKeyword, "NB-9000");
                // Only the two NB-9000 names match; TAB-3 does not.
                Assert.Equal(new[] { "NB-9000X", "NB-9000Y" }, JsonConverter<List<string>>.Instance.Deserialize(engine.Receive(IPCMessage.RequestModelListByKeyword).Content));
                engine.Send(IPCMessage.RequestSupportedOSByModel, Json("NB-9000X"));
                Assert.Equal(new[] { "WIN10X64", "WIN11X64" }, JsonConverter<List<string>>.Instance.Deserialize(engine.Receive(IPCMessage.RequestSupportedOSByModel).Content));
                // The code comes back as a JSON string, so the reply is deserialized before it is
                // compared.
                engine.Send(IPCMessage.RequestModelCodeByName, Json("NB-9000X"));
                Assert.Equal("NB9000X01", JsonConverter<string>.Instance.Deserialize(engine.Receive(IPCMessage.RequestModelCodeByName).Content));
            }
        }

        /// <summary>
        /// Builds a Driver item whose InstallPath names the server file and whose FURL is where it
        /// is downloaded from. It relies on Item's InstallPath text being exactly PKG\.
        /// </summary>
        private static string ServerItem(string cis, string serverFile, string url)
        {
            return EngineRuleTests.Item(cis, "<FURL>" + url + "</FURL><SWCate2>Driver</SWCate2>").Replace(@"<InstallPath>PKG\</InstallPath>", "<InstallPath>" + serverFile + "</InstallPath>");
        }

        [Fact]
        public void ModelBundleIsMadeAsAMediumFromTheStagedInstallerAndAWrongCrcStopsIt()
        {
            using (var server = new ServerStandIn())
            {
                string downloads = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "qu3-dl-" + Guid.NewGuid().ToString("N"))).FullName;
                string url = server.File("pkg01.zip", Zip("setup.sh", "echo setup"));
                server.File("other.zip", Zip("setup.sh", "echo other"));
                byte[] big = new byte[200 * 1024 * 1024];
                string bigUrl = server.File("big.zip", big);
                // The list file is named after the model code that the bulk request sends.
                File.WriteAllText(Path.Combine(server.Data, "files", "NB9000X01.XML"), "<MaxList>" + ServerItem("AAAAAAAAAAA01", "pkg01.zip", url) + "</MaxList>");
                // This item's server file is another one than its download, so their CRCs differ; the large one is downloading then.
                File.WriteAllText(Path.Combine(server.Data, "files", "TAB301.XML"), "<MaxList>" + ServerItem("BBBBBBBBBBB01", "other.zip", url) + ServerItem("CCCCCCCCCCC01", "big.zip", bigUrl) + "</MaxList>");

                using (var engine = new StagedEngine("", Config(downloads), server.Base))
                {
                    engine.Send(IPCMessage.RequestBulkDownload, Json(new DownloadTargetInfo { ModelName = "NB-9000X", ModelCode = "NB9000X01", OS = "WIN11X64" }));
                    // Bulk replies arrive as InProgress messages until End or Error, so each reply
                    // is read with any status and a long timeout until it is no longer InProgress.
                    // The reply content is shown if it does not end with End.
                    var made = engine.Receive(IPCMessage.RequestBulkDownload, null, 60000);
                    while (made.Status == IPCStatus.InProgress) made = engine.Receive(IPCMessage.RequestBulkDownload, null, 60000);
                    Assert.True(made.Status == IPCStatus.End, made.Content);

                    // The bundle folder is named after the model name, not its code.
                    string bundle = Path.Combine(downloads, "NB-9000X");
                    // The installer the engine runs in, without what its stage holds.
                    Assert.True(File.Exists(Path.Combine(bundle, "SystemSoftware.exe")) && File.Exists(Path.Combine(bundle, "MediaInstaller", "MediaInstaller.exe")));
                    Assert.Empty(Directory.GetFiles(Path.Combine(bundle, "MediaInstaller"), "IMGPKG*"));
                    Assert.False(Directory.Exists(Path.Combine(bundle, "MediaInstaller", "metadata")));
                    // The item list sits at the bundle's root as one IMGPKG_ XML and names the
                    // downloaded item.
                    string list = File.ReadAllText(Assert.Single(Directory.GetFiles(bundle, "IMGPKG_*.XML")));
                    Assert.Contains("AAAAAAAAAAA01", list);
                    // The package is unpacked into a folder whose name ends in the item's CIS
                    // code.
                    Assert.True(File.Exists(Path.Combine(Assert.Single(Directory.GetDirectories(bundle, "*AAAAAAAAAAA01")), "setup.sh")));

                    engine.Send(IPCMessage.RequestBulkDownload, Json(new DownloadTargetInfo { ModelName = "TAB-3", ModelCode = "TAB301", OS = "WIN11X64" }));
                    // BBBBBBBBBBB01's server file other.zip differs from the pkg01.zip it
                    // downloads, so the CRC check fails and the whole bundle ends with
                    // Network_CRCNotMatch.
                    Assert.Equal(ErrorMessageType.Network_CRCNotMatch, JsonConverter<ErrorMessageType>.Instance.Deserialize(engine.Receive(IPCMessage.RequestBulkDownload, IPCStatus.Error, 60000).Content));
                    // Leftover progress messages are drained until two seconds pass with none.
                    while (engine.Host.Receive((int)IPCMessage.RequestBulkDownload, (int)IPCStatus.InProgress, 2000) != null) { }
                    // No file in the stage's download folder reaches the large file's full size,
                    // so the CRC error stopped the big download too.
                    Assert.All(Directory.GetFiles(Path.Combine(engine.Stage, "data", "Download")), f => Assert.True(new FileInfo(f).Length < big.Length));
                }
                File.Delete(Path.Combine(server.Data, "files", "big.zip"));
            }
        }

        [Fact]
        public void AnUnreachableServerGivesEmptyAnswersAndErrors()
        {
            // The engine is pointed at an address where no server answers.
            using (var engine = new StagedEngine("", server: "http://127.0.0.1:9/"))
            {
                engine.Send(IPCMessage.RequestModelListByKeyword, "NB-9000");
                // A failed model search comes back as an empty list, not an error. The long
                // timeout leaves room for the connection attempt to fail.
                Assert.Empty(JsonConverter<List<string>>.Instance.Deserialize(engine.Receive(IPCMessage.RequestModelListByKeyword, timeoutMs: 120000).Content));
                engine.Send(IPCMessage.RequestBulkDownload, Json(new DownloadTargetInfo { ModelName = "NB-9000X", ModelCode = "NB9000X01", OS = "WIN11X64" }));
                Assert.Equal(ErrorMessageType.Network_Error, JsonConverter<ErrorMessageType>.Instance.Deserialize(engine.Receive(IPCMessage.RequestBulkDownload, IPCStatus.Error, 120000).Content));
            }
        }

        [Fact]
        public void SettingsInfoReportsTheConfig()
        {
            // No server is given here; the settings come from this config alone.
            using (var engine = new StagedEngine("", "{\"AutoUpdate\":\"N\",\"Notification\":\"Y\",\"DownloadPath\":" + Json(Path.GetTempPath()) + "}"))
            {
                engine.Send(IPCMessage.RequestSettingInfo);
                SU3Config settings = JsonConverter<SU3Config>.Instance.Deserialize(engine.Receive(IPCMessage.RequestSettingInfo).Content);
                // The reply carries the config values as stored, as the strings "N" and "Y".
                Assert.Equal(("N", "Y"), (settings.AutoUpdate, settings.Notification));
            }
        }
    }
}
