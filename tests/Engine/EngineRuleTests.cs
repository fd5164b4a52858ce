/*
 * Exercises the engine's item parsing, filtering, verify checks, conditions, config, hashing,
 * reboot detection, job store and history directly through its singletons and handlers, with no
 * IPC in between. Item XML built by Item goes through Parse into XMLManager and comes back as
 * ItemInfo objects. Other tests build ItemInfo directly and hand it to Filtering, VerifyHandler,
 * ConditionHandler or HistoryHandler. Tests that touch the config file, the registry or temp files
 * create their own, or save what is there, and remove or restore it in finally blocks so the
 * shared singletons are left as found. DownloadCenterTests reuses Item to build server item lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SU3;
using SU3.Data;
using SU3.Information;
using SU3.Install;
using SU3.Managers;
using SU3.Utils;
using SU3.Utils.Handlers;
using Xunit;

namespace QuavilorUpdate3.Tests.Engine
{
    /// <summary>The rules the engine's jobs rest on, through 005's own classes (PROGRAMDATA points at a temp folder).</summary>
    public class EngineRuleTests
    {
        /// <summary>
        /// Builds one Item element with every field the parser reads, and splices extra in just
        /// before the closing tag. Other tests edit this text with Replace, for example dropping
        /// "&lt;CheckType&gt;NoVerify&lt;/CheckType&gt;", swapping "&lt;OS&gt;DONCR&lt;/OS&gt;", or
        /// replacing the InstallPath "PKG\" in DownloadCenterTests. Replace leaves the text
        /// unchanged when its pattern is absent, so changing a default here would quietly turn
        /// those cases into ordinary items.
        /// </summary>
        internal static string Item(string cis, string extra = "", string region = "DNC", string checkType = "NoVerify", string root = "", string attribute = "1.0")
        {
            return $@"<Item><CISCode>{cis}</CISCode><ItemType>SOFTWARE</ItemType><DisplayName>Item {cis}</DisplayName><InstallType>PSTEXE</InstallType>
<InstallPath>PKG\</InstallPath><InstallFile>setup.sh</InstallFile><InstallPara1/><InstallPara2/><InstallOrgFileSize/><InstallFileSize>42</InstallFileSize>
<MediaType>SM1</MediaType><MediaSubCate/><MediaSequence/><CheckType>{checkType}</CheckType><CheckRoot>{root}</CheckRoot><VerifyAttribute>{attribute}</VerifyAttribute>
<VerifyPara1/><VerifyPara2/><AND/><Region>{region}</Region><OS>DONCR</OS><Lang>DNC</Lang>{extra}</Item>";
        }

        /// <summary>
        /// Wraps the items in a MaxList whose Head carries headRegion, writes them to a fresh temp
        /// file and parses it as a single-revision HDM source. The file is deleted in finally, so
        /// parsing must finish reading it inside this call. The hashCode "rev1" is what each item
        /// later reports as ModelRev.
        /// </summary>
        private static List<ItemInfo> Parse(string items, string headRegion = "DNC")
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".XML");
            File.WriteAllText(file, "<MaxList><Head><Region>" + headRegion + "</Region><OS>DNC</OS><Language>DNC</Language></Head>" + items + "</MaxList>");
            try
            {
                // Region filtering runs against the SystemInformation singleton, so it is set
                // here. With the machine at "US", items of region "US" or "DNC" pass and "KR" does
                // not, as the next test asserts.
                SystemInformation.Instance.Region = "US";
                SystemInformation.Instance.Language = "ENG";
                var source = new DataSourceInformation(DataSourceType.HDM, "rev1", false, new List<XMLInfo> { new XMLInfo { hashCode = "rev1", fURL = file } });
                return XMLManager.Instance.getItemInfo(source, true);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ItemXmlIsParsedAndFilteredForThisMachine()
        {
            // The first item carries every optional section, so its fields show what the parser
            // builds from each of them.
            string full = Item("ABCDEFGHIJK01", @"<SWCate2>Driver</SWCate2><Keyword2>Audio</Keyword2><Screenshot1>s1.png</Screenshot1><AutoInstall>Y</AutoInstall>
<PatchSequence><InstCmd><InstCmdType>GENERAL_EXECUTION</InstCmdType><InstCmdParam><Name>EXCUTION_FILE_NAME</Name><Value>setup.sh</Value></InstCmdParam></InstCmd></PatchSequence>
<ProcCondition><ProcInfo><ProcType>DEVICE_PRESENCE</ProcType><ProcParam><Name>HW_ID</Name><Value>PCI\VEN_1</Value></ProcParam></ProcInfo></ProcCondition>");
            string otherRegion = Item("ABCDEFGHIJK02", region: "KR");
            // Without a CheckType element the item is left out of the result instead of getting a
            // default check.
            string broken = Item("ABCDEFGHIJK03").Replace("<CheckType>NoVerify</CheckType>", "");
            string plain = Item("ABCDEFGHIJK04", region: "US");
            string anyOS = Item("ABCDEFGHIJK05").Replace("<OS>DONCR</OS>", "<OS>DNC</OS>");

            List<ItemInfo> items = Parse(full + otherRegion + broken + plain + anyOS);

            // Three of the five items survive, in XML order: the "KR" item fails the region, the
            // one without CheckType is dropped, and an OS of "DNC" passes just as "DONCR" does.
            Assert.Equal(new[] { "ABCDEFGHIJK01", "ABCDEFGHIJK04", "ABCDEFGHIJK05" }, items.Select(i => i.CISCode));
            // The Head's region is checked as well: a "KR" head drops even an item whose own
            // region is "US".
            Assert.Empty(Parse(plain, headRegion: "KR"));
            ItemInfo item = items[0];
            // The 13-character CIS code splits into an 11-character CIS and a 2-character
            // revision.
            Assert.Equal(("ABCDEFGHIJK", "01"), (item.CIS, item.REV));
            // Empty size and sequence elements read as 0 and 20000, while the given size of 42 is
            // kept.
            Assert.Equal((0L, 42L, 20000), (item.InstallOrgFileSize, item.InstallFileSize, item.MediaSequence));
            Assert.Equal((SWCate.Driver, "Audio", true), (item.SWCate2, item.Keyword, item.AutoInstall));
            // Screenshot has three slots; only the first was given, so the other two are empty
            // strings.
            Assert.Equal(new[] { "s1.png", "", "" }, item.Screenshot);
            Assert.Equal(InstCmdType.GENERAL_EXECUTION, Assert.Single(item.getInstCmd).InstType);
            Assert.Equal(ProcType.DEVICE_PRESENCE, Assert.Single(item.ProcCondition).Type);
            Assert.Equal("rev1", item.ModelRev);
            // An item without SWCate2, Keyword2 or AutoInstall gets APPLICATION, "App" and false.
            Assert.Equal((SWCate.APPLICATION, "App", false), (items[1].SWCate2, items[1].Keyword, items[1].AutoInstall));
            // Right after parsing no check has run yet, so verify reads NOT_SUPPORTED and the
            // condition reads CONDITION_NONE.
            Assert.Equal((VerifyResult.NOT_SUPPORTED, ConditionResult.CONDITION_NONE), (items[1].getVerifyResult(), items[1].getUpdateResult()));
        }

        [Fact]
        public void ParsedItemsSurviveTheJsonCache()
        {
            // Round trip through the JSON cache: the Guid assigned at parse time, the stored XML
            // element and the enum category must all come back.
            List<ItemInfo> items = Parse(Item("ABCDEFGHIJK01", "<SWCate2>Driver</SWCate2>"));
            string cache = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".CACHE");
            try
            {
                XMLManager.Instance.WriteToJson(items, cache);
                ItemInfo back = Assert.Single(XMLManager.Instance.ReadItemInfoListFromJson(cache));
                Assert.Equal(items[0].Guid, back.Guid);
                Assert.Equal("ABCDEFGHIJK01", back.XmlElement.Element("CISCode").Value);
                Assert.Equal(SWCate.Driver, back.SWCate2);
            }
            finally
            {
                File.Delete(cache);
            }
        }

        /// <summary>
        /// Builds an ItemInfo directly, without the XML parser, with a NoVerify check. The and and
        /// root arguments set the helper-device link that filteringByDevice reads.
        /// </summary>
        private static ItemInfo Info(string cis, string itemType = "SOFTWARE", string mediaType = "SM1", string installType = "PSTEXE", string and = "", string root = "")
        {
            return new ItemInfo { CISCode = cis, ItemType = itemType, MediaType = mediaType, InstallType = installType, AND = and, VerifyRoot = root, VerifyType = CheckType.NoVerify };
        }

        [Fact]
        public void ItemsAreFilteredByTypeAndDevice()
        {
            var list = new List<ItemInfo> { Info("AAAAAAAAAAA01"), Info("BBBBBBBBBBB01", installType: "SYSEXT"), Info("CCCCCCCCCCC01", mediaType: "SM3"),
                Info("DDDDDDDDDDD01", itemType: "INFORMATION", mediaType: "") };
            // filteringByItemType edits the list in place. It removes the SYSEXT install type and
            // the SM3 media type, and keeps an INFORMATION item that has no media type.
            Filtering.Instance.filteringByItemType(list);
            Assert.Equal(new[] { "AAAAAAAAAAA01", "DDDDDDDDDDD01" }, list.Select(i => i.CISCode));

            // A helper item names the items whose device it checks; ALWAYS counts as present, and
            // a device this machine lacks leaves its items unsupported.
            var present = Info("EEEEEEEEEEE01");
            var absent = Info("FFFFFFFFFFF01");
            var unnamed = Info("GGGGGGGGGGG01");
            var information = Info("JJJJJJJJJJJ01", itemType: "INFORMATION");
            list = new List<ItemInfo> { present, absent, information, unnamed, Info("HHHHHHHHHHH01", and: "EEEEEEEEEEE", root: "ALWAYS"),
                Info("IIIIIIIIIII01", and: "FFFFFFFFFFF", root: @"PCI\VEN_FFFF&DEV_FFFF") };
            Filtering.Instance.filteringByDevice(list);

            // Both helper items are removed and the rest keep their order, including the
            // INFORMATION item.
            Assert.Equal(new[] { present, absent, unnamed, information }, list);
            Assert.Equal(VerifyResult.NOT_INSTALLED, present.getVerifyResult());
            Assert.Equal(VerifyResult.NOT_SUPPORTED, absent.getVerifyResult());
            // An item that no helper names keeps NOT_INSTALLED, so having no helper is not treated
            // as having no device.
            Assert.Equal(VerifyResult.NOT_INSTALLED, unnamed.getVerifyResult());
        }

        /// <summary>
        /// Runs VerifyHandler on a one-off item. The installed version it reports through current
        /// is not checked here.
        /// </summary>
        private static VerifyResult Verify(CheckType type, string root, string attribute, string para1 = "")
        {
            var item = new ItemInfo { Guid = Guid.NewGuid(), CISCode = "VVVVVVVVVVV01", VerifyType = type, VerifyRoot = root, VerifyAttribute = attribute, VerifyPara1 = para1 };
            string current = null;
            return new VerifyHandler().GetResult(item, ref current);
        }

        [Fact]
        public void VerifyChecksCompareWhatIsInstalled()
        {
            // NoVerify reports NOT_INSTALLED without any path or value to look at.
            Assert.Equal(VerifyResult.NOT_INSTALLED, Verify(CheckType.NoVerify, "", "1.0"));

            string file = Path.GetTempFileName();
            // FileExist counts an existing file, here a fresh temp file, as the current version.
            Assert.Equal(VerifyResult.CURRENT_VERSION_INSTALLED, Verify(CheckType.FileExist, file, "1.0"));
            File.Delete(file);

            // The assembly's own file version gives a real file with a known version to compare
            // against.
            string dll = typeof(ItemInfo).Assembly.Location;
            string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(dll).FileVersion;
            Assert.Equal(VerifyResult.CURRENT_VERSION_INSTALLED, Verify(CheckType.FileVer, dll, version));
            Assert.Equal(VerifyResult.LOWER_VERSION_INSTALLED, Verify(CheckType.FileVer, dll, "999.0"));
            Assert.Equal(VerifyResult.UPPER_VERSION_INSTALLED, Verify(CheckType.FileVer, dll, "0.0.0.1"));

            // A unique key under HKCU needs no admin rights and cannot meet a leftover from
            // another run. DeleteSubKeyTree in finally removes it.
            string key = @"Software\QuavilorUpdate3Tests\" + Guid.NewGuid().ToString("N");
            using (RegistryKey written = Registry.CurrentUser.CreateSubKey(key))
            {
                written.SetValue("Version", "2.5.1");
            }
            try
            {
                // Both HKEY_CURRENT_USER and HKCU are accepted as the hive prefix, and VerifyPara1
                // names the value to read.
                Assert.Equal(VerifyResult.CURRENT_VERSION_INSTALLED, Verify(CheckType.RegVer, @"HKEY_CURRENT_USER\" + key, "2.5.1", "Version"));
                // Versions compare part by part as numbers, not as text. For installed 2.5.1
                // against 2.10, the second parts are 5 and 10, so the install is lower, although
                // "2.10" sorts before "2.5.1" as a string.
                Assert.Equal(VerifyResult.LOWER_VERSION_INSTALLED, Verify(CheckType.RegVer, @"HKCU\" + key, "2.10", "Version"));
                // Comparing 2.5 with installed 2.5.1, the shared parts are equal and the installed
                // side has an extra 1, so the result is UPPER.
                Assert.Equal(VerifyResult.UPPER_VERSION_INSTALLED, Verify(CheckType.RegVer, @"HKCU\" + key, "2.5", "Version"));
                // A missing value and a missing key both read as not installed instead of failing.
                Assert.Equal(VerifyResult.NOT_INSTALLED, Verify(CheckType.RegVer, @"HKCU\" + key, "1.0", "Missing"));
                Assert.Equal(VerifyResult.NOT_INSTALLED, Verify(CheckType.RegVer, @"HKCU\" + key + @"\Absent", "1.0", "Version"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key);
            }
        }

        /// <summary>
        /// Pairs the arguments up as name, value. An odd count throws on the last name, and a
        /// repeated name keeps its last value.
        /// </summary>
        private static ProcInfo Proc(ProcType type, params string[] nameValues)
        {
            var param = new Dictionary<string, string>();
            for (int i = 0; i < nameValues.Length; i += 2) param[nameValues[i]] = nameValues[i + 1];
            return new ProcInfo(type, param);
        }

        /// <summary>
        /// Wraps the conditions in an otherwise empty item, so ConditionHandler sees nothing else.
        /// </summary>
        private static ConditionResult Condition(params ProcInfo[] conditions)
        {
            var item = new ItemInfo();
            item.ProcCondition.AddRange(conditions);
            return new ConditionHandler().GetResult(item);
        }

        [Fact]
        public void ConditionsCompareAndCombine()
        {
            // No device of this ID is present here, and no Store app of this family is installed
            // (its version counts as below every other).
            ProcInfo deviceAbsent = Proc(ProcType.DEVICE_PRESENCE, "HW_ID", @"PCI\VEN_FFFF", "OP_EXIST", "N");
            ProcInfo devicePresent = Proc(ProcType.DEVICE_PRESENCE, "HW_ID", @"PCI\VEN_FFFF", "OP_EXIST", "Y");
            Func<string, ProcInfo> appVersion = op => Proc(ProcType.UWA_VERSION, "PACKAGE_FAMILY_NAME", "None_0", "UWA_VERSION", "1.0", "OP_RELATION", op);

            // OP_EXIST "N" asks for the device to be absent. An absent device therefore makes the
            // item available under "N" and not available under "Y".
            Assert.Equal(ConditionResult.CONDITION_AVAILABLE, Condition(deviceAbsent));
            Assert.Equal(ConditionResult.CONDITION_NOT_AVAILABLE, Condition(devicePresent));
            // With the installed version below 1.0, the less-than and not-equal operators hold and
            // the greater and equal ones fail, in both word and symbol spellings.
            foreach (string op in new[] { "LT", "<", "LE", "NE", "!=" })
                Assert.Equal(ConditionResult.CONDITION_AVAILABLE, Condition(appVersion(op)));
            foreach (string op in new[] { "GT", "GE", ">=", "EQ", "=" })
                Assert.Equal(ConditionResult.CONDITION_NOT_AVAILABLE, Condition(appVersion(op)));

            // Without BASE_OP the conditions must all hold. The absent device passes but GT fails,
            // so the item is not available.
            Assert.Equal(ConditionResult.CONDITION_NOT_AVAILABLE, Condition(deviceAbsent, appVersion("GT")));
            ProcInfo orApp = Proc(ProcType.UWA_VERSION, "PACKAGE_FAMILY_NAME", "None_0", "UWA_VERSION", "1.0", "OP_RELATION", "GT", "BASE_OP", "OR");
            // BASE_OP OR on the second condition lets the first condition's success carry the
            // item.
            Assert.Equal(ConditionResult.CONDITION_AVAILABLE, Condition(deviceAbsent, orApp));
            // Each ProcInfo keeps its own outcome in Available after evaluation.
            Assert.Equal(ConditionResult.CONDITION_AVAILABLE, deviceAbsent.Available);

            // No conditions at all, or only a BIOS condition, give UNKNOWN rather than available.
            Assert.Equal(ConditionResult.UNKNOWN, Condition());
            Assert.Equal(ConditionResult.UNKNOWN, Condition(Proc(ProcType.BIOS, "BIOS_VERSION", "1")));
        }

        private static string ConfigFile
        {
            get { return ConfigManager.Instance.ConfigFilePath; }
        }

        [Fact]
        public void ConfigIsReloadedAndBadFilesGetDefaults()
        {
            // The current file is kept and put back in finally, followed by a Reload so the
            // singleton matches the file again for later tests.
            string saved = File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : null;
            try
            {
                // Reload fills ConfigManager from the file. SystemInformation's Eula and Tutorial
                // flags follow from CheckEULA "Y" and a set Tutorial stamp.
                File.WriteAllText(ConfigFile, "{\"CheckEULA\":\"Y\",\"Tutorial\":\"20261213T120000\",\"SerialNumber\":\"SN-1\",\"LastUpdateDT\":\"2026-01-02T03:04:05\"}");
                ConfigManager.Instance.Reload();
                Assert.Equal(("Y", "SN-1", new DateTime(2026, 1, 2, 3, 4, 5)), (ConfigManager.Instance.CheckEULA, ConfigManager.Instance.SerialNumber, ConfigManager.Instance.LastUpdateDT));
                Assert.True(SystemInformation.Instance.Eula && SystemInformation.Instance.Tutorial);

                // Unreadable JSON resets these fields to their defaults and writes the defaults
                // back to the file, which the last assertion reads from disk.
                File.WriteAllText(ConfigFile, "{ not json");
                ConfigManager.Instance.Reload();
                Assert.Null(ConfigManager.Instance.CheckEULA);
                Assert.Equal(new DateTime(1900, 1, 1), ConfigManager.Instance.LastUpdateDT);
                Assert.False(SystemInformation.Instance.Eula);
                Assert.Equal(new DateTime(1900, 1, 1), JObject.Parse(File.ReadAllText(ConfigFile))["LastUpdateDT"].Value<DateTime>());
            }
            finally
            {
                if (saved != null) File.WriteAllText(ConfigFile, saved); else File.Delete(ConfigFile);
                ConfigManager.Instance.Reload();
            }
        }

        [Fact]
        public void DownloadHashCoversEmptyFiles()
        {
            // An empty stream must still produce a digest through the buffered read, and the
            // second case checks a short input. Both are compared as uppercase hex.
            Assert.Equal("E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855", SU3FileUtils.GetSha256Buffered(new MemoryStream()));
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", SU3FileUtils.GetSha256Buffered(new MemoryStream(System.Text.Encoding.ASCII.GetBytes("abc"))));
        }

        [Fact]
        public void ABootIsSeenOnceNotOnEachRead()
        {
            string saved = File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : null;
            try
            {
                // Setting a boot time older than any real one makes the next read report a reboot.
                ConfigManager.Instance.LastBootUpTime = new DateTime(1900, 1, 1);
                Assert.True(DataSourceManager.Instance.Rebooted);
                // Rebooted records what it saw: after the first true, none of 200 further reads
                // reports a reboot.
                Assert.DoesNotContain(true, Enumerable.Range(0, 200).Select(_ => DataSourceManager.Instance.Rebooted));
            }
            finally
            {
                if (saved != null) File.WriteAllText(ConfigFile, saved); else File.Delete(ConfigFile);
                ConfigManager.Instance.Reload();
            }
        }

        [Fact]
        public void JobStoreIsSavedByNameAndClearsFinishedJobs()
        {
            var db = InstallStatusDB.Instance;
            // Fresh ids keep these rows apart from any rows other tests left in the shared store.
            string running = Guid.NewGuid().ToString(), done = Guid.NewGuid().ToString(), failed = Guid.NewGuid().ToString();
            db.AddItem(running, "AAAAAAAAAAA", "01", InstallStage.Start, InstallStatus.Ready);
            db.AddItem(done, "BBBBBBBBBBB", "01", InstallStage.Start, InstallStatus.Ready);
            db.AddItem(failed, "CCCCCCCCCCC", "01", InstallStage.Start, InstallStatus.Ready);
            db.SetInstallStage(running, InstallStage.Process);
            db.SetInstallStatus(running, InstallStatus.BulkInstalled);
            db.SetInstallStage(done, InstallStage.End);
            db.SetInstallStatus(done, InstallStatus.Done);
            db.SetInstallStage(failed, InstallStage.End);
            db.SetInstallStatus(failed, InstallStatus.Error);

            // The setters write the store file straight away. The row for running is read back
            // from disk with its stage and status saved by enum name.
            JToken saved = JObject.Parse(File.ReadAllText(ConfigManager.Instance.InstallInfoDB))["data"].Single(d => (string)d["id"] == running);
            Assert.Equal(("Process", "BulkInstalled"), ((string)saved["stage"], (string)saved["status"]));
            Assert.Equal(InstallStage.Process, db.GetItemInstallStage(running));

            // ClearCompleted drops End-stage rows, whether Done or Error, and keeps the row still
            // in Process.
            db.ClearCompleted();
            Assert.Equal(new[] { running }, db.GetAllItemStatus().Select(i => i.Id).Where(id => id == running || id == done || id == failed));
            db.RemoveItem(running);
            // RemoveItem also rewrites the file, so the id no longer appears anywhere in it.
            Assert.DoesNotContain(running, File.ReadAllText(ConfigManager.Instance.InstallInfoDB));
        }

        [Fact]
        public void HistoryRecordsGetResultCodesAndAreKept()
        {
            var handler = new HistoryHandler();
            // SetResultCode fills RESULTCODE on a fresh history record from the item's verify
            // result, condition result and status.
            Func<InstallItem, string> code = item => { var h = new ItemWorkHistory(); handler.SetResultCode(item, h); return h.RESULTCODE; };
            Func<VerifyResult, ConditionResult, InstallItem> item = (vr, cr) => new InstallItem(InstallStage.History, InstallStatus.InProgress, Guid.NewGuid(), vr, cr, "AAAAAAAAAAA01", false);

            // The verify result maps to a code: current version 1, lower -101, upper -102, not
            // installed -100.
            Assert.Equal("1", code(item(VerifyResult.CURRENT_VERSION_INSTALLED, ConditionResult.UNKNOWN)));
            Assert.Equal("-101", code(item(VerifyResult.LOWER_VERSION_INSTALLED, ConditionResult.UNKNOWN)));
            Assert.Equal("-102", code(item(VerifyResult.UPPER_VERSION_INSTALLED, ConditionResult.UNKNOWN)));
            Assert.Equal("-100", code(item(VerifyResult.NOT_INSTALLED, ConditionResult.UNKNOWN)));
            // CONDITION_ALREADY_DONE turns a not-installed item into success, code 1.
            Assert.Equal("1", code(item(VerifyResult.NOT_INSTALLED, ConditionResult.CONDITION_ALREADY_DONE)));
            var cancelled = item(VerifyResult.CURRENT_VERSION_INSTALLED, ConditionResult.UNKNOWN);
            cancelled.Status = InstallStatus.Cancel;
            // A Cancel status overrides the verify result, giving -36 although the current version
            // is installed.
            Assert.Equal("-36", code(cancelled));

            var record = new ItemWorkHistory { SN = "SN-1", CIS = "AAAAAAAAAAA", REV = "01", RESULTCODE = "1", ACTIONDT = "2026-12-13 10:00:00" };
            // Existing history is read first and the new record appended to it, since the write
            // takes the whole list.
            List<ItemWorkHistory> before = handler.ReadHistoryFromFileAsync();
            Assert.True(handler.WriteHistoryOnFile(before.Concat(new[] { record }).ToList()));
            // The record appended last is read back last.
            ItemWorkHistory back = handler.ReadHistoryFromFileAsync().Last();
            Assert.Equal(("SN-1", "AAAAAAAAAAA", "1"), (back.SN, back.CIS, back.RESULTCODE));

            // A backup that cannot be made (a folder took its name) fails this write, and a write
            // from another thread still gets the file.
            Directory.CreateDirectory(ConfigManager.Instance.LocalTempHistoryFileBackup);
            // The failed write throws instead of returning false.
            Assert.ThrowsAny<Exception>(() => handler.WriteHistoryOnFile(before));
            Directory.Delete(ConfigManager.Instance.LocalTempHistoryFileBackup);
            // Wait gives up after ten seconds and returns false, so a write blocked by the failed
            // one fails the test instead of hanging it.
            Assert.True(System.Threading.Tasks.Task.Run(() => handler.WriteHistoryOnFile(before)).Wait(10000));
        }
    }
}
