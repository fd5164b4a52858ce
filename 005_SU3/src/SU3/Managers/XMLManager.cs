/*
 * Builds lists of install items and policy restrictions from data sources, each given as a list of
 * URLs that point to local files, web locations or JSON cache files. GetPolicyInfo and getItemInfo
 * fetch each source through GetXDocumentFromUrl with retries, or read a cache file through the
 * JSON readers. They then turn XML elements into objects with MakePolicyInfo, or with MakeItemInfo
 * and its helpers for language strings, install commands, process conditions and architecture.
 * Sources are fetched in parallel, while one lock per call guards the shared result list and the
 * parsing step. WriteToJson saves a list through the same JsonConverter the readers use, and
 * GetEulaFileName reads one value from a local XML file.
 */
namespace SU3.Managers
{
    using SU3.CommonInterface;
    using SU3.Data;
    using SU3.Information;
    using SU3.Install;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    /// <summary>
    /// For Parse XML Document.
    /// </summary>
    internal class XMLManager
    {
        private static XMLManager _instance;
        /// <summary>
        /// Lock object taken by the Instance getter.
        /// </summary>
        private static object _sync = new object();
        
        /// <summary>
        /// Singleton Instance Of Class.
        /// </summary>
        public static XMLManager Instance
        {
            get
            {
                lock (_sync)
                {
                    _instance = new XMLManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Private, so code outside the class gets an object only through Instance.
        /// </summary>
        private XMLManager()
        {
        }

        /// <summary>
        /// Get PolicyInfo From Each Data Source.
        /// </summary>
        /// <param name="info">Data Source Info.</param>
        /// <returns>Return PolicyInfoList.</returns>
        public List<PolicyInfo> GetPolicyInfo(DataSourceInformation info)
        {
            // Local lock shared by the parallel workers of this one call. List<T> is not safe for
            // concurrent AddRange, so every addition to policyList runs under it.
            object sync = new object();

            List<PolicyInfo> policyList = new List<PolicyInfo>();

            // Any other data source type returns an empty list without reading xmlPath.
            if (info.dataSourceType == DataSourceType.POLICY)
            {
                // Multi-Thread function
                Parallel.ForEach(info.xmlPath, x =>
                {
                    // The extension is upper-cased, so both .cache and .CACHE match. Such a path
                    // is read as a JSON list with no retry, because the reader returns an empty
                    // list on failure instead of throwing.
                    if (Path.GetExtension(x.fURL).ToUpper().EndsWith("CACHE"))
                    {
                        lock (sync)
                        {
                            policyList.AddRange(ReadPolicyInfoListFromJson(x.fURL));
                        }
                    }
                    else
                    {
                        // The loop runs MAX_RETRY + 1 times because t starts at 0 and the test is
                        // <=, so a MAX_RETRY of 2 tries a source three times. Each failure,
                        // whether in loading or parsing, is logged and the next attempt starts at
                        // once. After the last attempt fails, the source adds nothing.
                        for (int t = 0; t <= ServerInterface.MAX_RETRY; t++)
                        {
                            try
                            {
                                XDocument xDoc = GetXDocumentFromUrl(x.fURL);

                                // Only the fetch runs in parallel. Parsing and the append both
                                // happen inside the lock, so results from different sources arrive
                                // in whatever order the workers finish.
                                lock (sync)
                                {
                                    var policyInfoList = MakePolicyInfo(xDoc);

                                    if (policyInfoList != null)
                                    {
                                        policyList.AddRange(policyInfoList);
                                    }
                                }

                                // Leaves the retry loop after the first successful attempt.
                                break;
                            }
                            catch (Exception ex)
                            {
                                Log.Error(string.Format("Fail to load : {0}. Msg: {1}", x.fURL, ex.Message));
                            }
                        }
                    }
                });
            }

            return policyList;
        }

        /// <summary>
        /// Get itemInfo From Each Data Source.
        /// </summary>
        /// <param name="info">Data Source Info.</param>
        /// <returns>Return ItemInfoList.</returns>
        public List<ItemInfo> getItemInfo(DataSourceInformation info, bool needFilter = true)
        {
            // Guards the shared itemInfoList, as in GetPolicyInfo.
            object sync = new object();

            List<ItemInfo> itemInfoList = new List<ItemInfo>();

            // A null xmlPath gives an empty list for any source type.
            if (info.xmlPath != null)
            {
                // OEM model is ModelRev. Should only use 1st DS with ModelRev.
                if (info.dataSourceType == DataSourceType.OEM)
                {
                    // OEM sources are tried one at a time in list order, and the loop stops as
                    // soon as one has added any item, so later sources serve only as fallbacks. A
                    // source rejected by the Head check, or one that fails every attempt, adds
                    // nothing, and the next one is tried.
                    foreach (var xmlInfo in info.xmlPath)
                    {
                        if (itemInfoList.Count > 0)
                        {
                            break;
                        }

                        // Cache files skip the region, OS and language check on the Head, and
                        // their items are added as stored.
                        if (Path.GetExtension(xmlInfo.fURL).ToUpper().EndsWith("CACHE"))
                        {
                            lock (sync)
                            {
                                itemInfoList.AddRange(ReadItemInfoListFromJson(xmlInfo.fURL));
                            }
                        }
                        else
                        {
                            // Same retry scheme as GetPolicyInfo: MAX_RETRY + 1 attempts, each
                            // failure logged.
                            for (int t = 0; t <= ServerInterface.MAX_RETRY; t++)
                            {
                                try
                                {
                                    XDocument xDoc = GetXDocumentFromUrl(xmlInfo.fURL);
                                    // Only the first Head element in the document takes part in
                                    // the check.
                                    XElement xHead = xDoc.Descendants("Head").FirstOrDefault();
                                    // A Head for another region, OS or language leaves the source out.
                                    if (needFilter && !Filtering.Instance.checkROL(SystemInformation.Instance.Region,
                                                                SystemInformation.Instance.OS,
                                                                SystemInformation.Instance.Language,
                                                                xHead))
                                    {
                                        // This break leaves the retry loop rather than the
                                        // foreach, so a rejected source is not retried and the
                                        // next OEM source is tried.
                                        break;
                                    }

                                    lock (sync)
                                    {
                                        // Items from one source are ordered by MediaSequence
                                        // before they are appended. Items with an empty sequence
                                        // get 20000 in MakeItemInfo and land after those with
                                        // smaller numbers. The sort covers one source only, not
                                        // the whole result.
                                        var list = MakeItemInfo(info.dataSourceType,
                                                            info.dataSourceRev,
                                                            xDoc,
                                                            needFilter).OrderBy(k => k.MediaSequence);

                                        if (list != null)
                                        {
                                            itemInfoList.AddRange(list);
                                        }
                                    }

                                    break;
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(string.Format("Fail to load : {0}. Msg: {1}", xmlInfo.fURL, ex.Message));
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Multi-Thread function
                    Parallel.ForEach(info.xmlPath, x =>
                    {
                        // Other source types are all fetched in parallel and all contribute;
                        // unlike the OEM branch, nothing stops after the first source that yields
                        // items.
                        if (Path.GetExtension(x.fURL).ToUpper().EndsWith("CACHE"))
                        {
                            lock (sync)
                            {
                                itemInfoList.AddRange(ReadItemInfoListFromJson(x.fURL));
                            }
                        }
                        else
                        {
                            for (int t = 0; t <= ServerInterface.MAX_RETRY; t++)
                            {
                                try
                                {
                                    XDocument xDoc = GetXDocumentFromUrl(x.fURL);
                                    XElement xHead = xDoc.Descendants("Head").FirstOrDefault();
                                    // A Head for another region, OS or language leaves the source out.
                                    if (needFilter && !Filtering.Instance.checkROL(SystemInformation.Instance.Region,
                                                                SystemInformation.Instance.OS,
                                                                SystemInformation.Instance.Language,
                                                                xHead))
                                    {
                                        // Skips this source without retrying it.
                                        break;
                                    }

                                    lock (sync)
                                    {
                                        var itemInfoListXML = MakeItemInfo(info.dataSourceType,
                                                                       info.dataSourceRev,
                                                                       xDoc,
                                                                       needFilter).OrderBy(k => k.MediaSequence);

                                        if (itemInfoListXML != null)
                                        {
                                            itemInfoList.AddRange(itemInfoListXML);
                                        }
                                    }

                                    break;
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(string.Format("Fail to load : {0}. Msg: {1}", x.fURL, ex.Message));
                                }
                            }
                        }
                    });
                }
            }

            return itemInfoList;
        }

        /// <summary>
        /// For Makeup XDocument 
        /// </summary>
        /// <param name="furl"></param>
        /// <returns>
        /// XDocument Info.
        /// </returns>
        private XDocument GetXDocumentFromUrl(string furl)
        {            
            // new Uri throws for a relative path or a malformed string. The callers' catch logs
            // that and counts it as a failed attempt.
            Uri uri = new Uri(furl);
            // file: URIs and absolute local paths are loaded straight from disk, with no timeout.
            if (uri.IsFile)
            {
                return XDocument.Load(furl);
            }

            // An HTTP error status makes GetResponse throw a WebException, which the callers also
            // treat as a failed attempt.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(furl);
            // GetResponse gives up after 30000 ms, so a server that never answers can hold one
            // worker for (MAX_RETRY + 1) times 30 seconds.
            request.Timeout = 30000;
            request.AllowAutoRedirect = true;

            // Disposed also when the body cannot be read or parsed.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                var stream = response.GetResponseStream();
                // read in to an XDocument
                var reader = new StreamReader(response.GetResponseStream());
                // The whole body is read into one string and parsed from it; malformed XML throws
                // here and counts as a failed attempt.
                var doc = XDocument.Parse(reader.ReadToEnd());
                response.Close();

                return doc;
            }
        }

        /// <summary>
        /// Make ItemInfo From XDocument
        /// </summary>
        /// <param name="rev"></param>
        /// <param name="dataSourceRev"></param>
        /// <param name="xDoc"></param>
        /// <returns>
        /// List<ItemInfo> list
        /// </returns>
        private List<ItemInfo> MakeItemInfo(DataSourceType rev, string dataSourceRev, XDocument xDoc, bool needFilter = true)
        {
            // For Commoize
            SystemInformation systemInfo = SystemInformation.Instance;

            // Items are kept only when filtering is off or checkROL accepts the item for this
            // machine's region, OS and language. An item that throws while being built is
            // dropped.
            return xDoc.Descendants("Item")
            .Where(i => !needFilter || Filtering.Instance.checkROL(systemInfo.Region, systemInfo.OS, systemInfo.Language, i))
            .Select(n =>
            {
                // Guid is fresh on every parse, so the same item read twice gets two different
                // Guids, and CurrentVersion starts from the VerifyAttribute text. SWCate2 maps to
                // Driver when its text is Driver, to App when it is present and MediaType is SM2,
                // and to APPLICATION otherwise. Keyword is Keyword2, or Driver, for drivers and
                // App for everything else. AutoInstall is true only when the element exists and is
                // not N.
                try
                {
                    // Elements read with .Value directly must exist; a missing one throws
                    // NullReferenceException and the catch drops the item. These include CISCode,
                    // ItemType, the Install and Verify fields, CheckType, CheckRoot, AND,
                    // MediaType, MediaSubCate and OS. Elements tested against null, such as FURL,
                    // Version, Thumbnail and the screenshots, default to an empty string. Empty
                    // size fields become 0, an empty MediaSequence becomes 20000 and an empty
                    // CheckType becomes UNKNOWN. A non-numeric value or an unknown enum name
                    // throws and drops the item.
                    ItemInfo itemInfo = new ItemInfo()
                    {
                        DataSourceType = rev,
                        Guid = System.Guid.NewGuid(),
                        CISCode = n.Element("CISCode").Value,
                        ItemType = n.Element("ItemType").Value,
                        DisplayName = n.Element("DisplayName").Value,
                        InstallType = n.Element("InstallType").Value,
                        InstallPath = n.Element("InstallPath").Value,
                        InstallFile = n.Element("InstallFile").Value,
                        InstallPara1 = n.Element("InstallPara1").Value,
                        InstallPara2 = n.Element("InstallPara2").Value,
                        InstallOrgFileSize = long.Parse(string.IsNullOrEmpty(n.Element("InstallOrgFileSize").Value) ? "0" : n.Element("InstallOrgFileSize").Value),
                        InstallFileSize = long.Parse(string.IsNullOrEmpty(n.Element("InstallFileSize").Value) ? "0" : n.Element("InstallFileSize").Value),
                        MediaType = n.Element("MediaType").Value,
                        MediaSubCate = n.Element("MediaSubCate").Value,
                        MediaSequence = int.Parse(string.IsNullOrEmpty(n.Element("MediaSequence").Value) ? "20000" : n.Element("MediaSequence").Value),
                        VerifyType = (CheckType)Enum.Parse(typeof(CheckType), string.IsNullOrEmpty(n.Element("CheckType").Value) ? "UNKNOWN" : n.Element("CheckType").Value),
                        VerifyRoot = n.Element("CheckRoot").Value,
                        VerifyAttribute = n.Element("VerifyAttribute").Value,
                        VerifyPara1 = n.Element("VerifyPara1").Value,
                        VerifyPara2 = n.Element("VerifyPara2").Value,
                        AND = n.Element("AND").Value,
                        FURL = n.Element("FURL") == null ? "" : n.Element("FURL").Value,
                        Version = n.Element("Version") == null ? "" : n.Element("Version").Value,
                        CurrentVersion = n.Element("VerifyAttribute").Value,
                        MultiLangTitle = getCurrentLangValue(systemInfo.Language, n.Element("MultiLangDisplayName")),
                        MultiLangDesc = getCurrentLangValue(systemInfo.Language, n.Element("DDesc")),
                        SWCate2 = n.Element("SWCate2") == null ? SWCate.APPLICATION : n.Element("SWCate2").Value == "Driver" ? SWCate.Driver : n.Element("MediaType").Value == "SM2" ? SWCate.App : SWCate.APPLICATION,
                        Keyword = (n.Element("SWCate2") != null && n.Element("SWCate2").Value == "Driver") ? n.Element("Keyword2") != null ? n.Element("Keyword2").Value : "Driver" : "App",
                        Thumbnail = n.Element("Thumbnail") == null ? "" : n.Element("Thumbnail").Value,
                        Screenshot1 = n.Element("Screenshot1") == null ? "" : n.Element("Screenshot1").Value,
                        Screenshot2 = n.Element("Screenshot2") == null ? "" : n.Element("Screenshot2").Value,
                        Screenshot3 = n.Element("Screenshot3") == null ? "" : n.Element("Screenshot3").Value,
                        Architecture = GetArchitecture(n.Element("OS").ToString()),
                        TargetCISCode = n.Element("TargetCISCode") == null ? string.Empty : n.Element("TargetCISCode").Value,
                        AutoInstall = !(n.Element("AutoInstall") == null || n.Element("AutoInstall").Value == "N"),
                        PatchSequence = getInstCommand(n.Element("PatchSequence")),
                        _procCondition = getProcCondition(n.Element("ProcCondition")),
                        ModelRev = dataSourceRev,
                        XmlElement = n,
                    };

                    return itemInfo;
                }
                catch (Exception ex)
                {
                    // Every field error is handled alike: the message is logged at Error and the
                    // stack at Verbose, then null is returned. The Where after Select removes that
                    // null, so one bad item never stops the rest.
                    string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                    string function = MethodBase.GetCurrentMethod().Name;
                    Log.Error(className + ">" + function + " : " + ex.Message);
                    Log.Verbose(ex.StackTrace);
                    return null;
                }
            }).Where(i => i != null).ToList();
        }

        /// <summary>
        /// Each RESTRICT element becomes one PolicyInfo, and an empty KEY maps to UNKNOWN. A
        /// missing KEY or VALUE element, or a KEY that names no PolicyType member, is logged by the
        /// catch.
        /// </summary>
        private List<PolicyInfo> MakePolicyInfo(XDocument xDoc)
        {
            return xDoc.Descendants("RESTRICT").Select(n =>
            {
                try
                {
                    PolicyInfo policyInfo = new PolicyInfo()
                    {
                        Key = (PolicyType)Enum.Parse(typeof(PolicyType), string.IsNullOrEmpty(n.Element("KEY").Value) ? "UNKNOWN" : n.Element("KEY").Value),
                        Value = n.Element("VALUE").Value,
                    };

                    return policyInfo;
                }
                catch (Exception ex)
                {
                    string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                    string function = MethodBase.GetCurrentMethod().Name;
                    Log.Error(className + ">" + function + " : " + ex.Message);
                    Log.Verbose(ex.StackTrace);
                    return null;
                }
            }).ToList();
        }

        /// <summary>
        /// Reads every InstCmd under the PatchSequence element into an InstallCommand, turning its
        /// InstCmdParam Name/Value pairs into a dictionary. A missing element gives null. Any
        /// failure discards the whole list and returns null with a warning: an unknown InstCmdType,
        /// a parameter without Name or Value, or two parameters with the same Name, which makes
        /// ToDictionary throw. So two parameters both named Path give null rather than one command.
        /// </summary>
        private List<InstallCommand> getInstCommand(XElement node)
        {
            if (node == null)
            {
                return null;
            }

            try
            {
                return node.Descendants("InstCmd").Select(i =>
                     new InstallCommand(
                         ((InstCmdType)Enum.Parse(typeof(InstCmdType), string.IsNullOrEmpty(i.Element("InstCmdType").Value) ? "UNKNOWN" : i.Element("InstCmdType").Value)),
                         i.Descendants("InstCmdParam") != null ? i.Descendants("InstCmdParam").Select(p => new { Name = p.Element("Name"), Value = p.Element("Value") }).ToDictionary(d => d.Name.Value, d => d.Value.Value) : null)
                         ).ToList();
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string function = MethodBase.GetCurrentMethod().Name;
                Log.Warning(className + ">" + function + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Works like getInstCommand for ProcCondition. Each ProcInfo element gets its ProcType and
        /// a dictionary of its ProcParam Name/Value pairs. Any failure, including a duplicate
        /// parameter Name, returns null for the whole condition list.
        /// </summary>
        private List<ProcInfo> getProcCondition(XElement node)
        {
            if (node == null)
            {
                return null;
            }

            try
            {
                return node.Descendants("ProcInfo").Select(i =>
                     new ProcInfo(
                         ((ProcType)Enum.Parse(typeof(ProcType), string.IsNullOrEmpty(i.Element("ProcType").Value) ? "UNKNOWN" : i.Element("ProcType").Value)),
                         i.Descendants("ProcParam").Select(p => new { Name = p.Element("Name"), Value = p.Element("Value") }).ToDictionary(d => d.Name.Value, d => d.Value.Value))
                         ).ToList();
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string function = MethodBase.GetCurrentMethod().Name;
                Log.Warning(className + ">" + function + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Get Value From XML Node
        /// </summary>
        /// <param name="lang"></param>
        /// <param name="node"></param>
        /// <returns>
        /// UI String
        /// </returns>
        public string getCurrentLangValue(string lang, XElement node)
        {
            if (node == null)
            {
                return string.Empty;
            }

            // The Default element is required. Without it this line throws, and inside
            // MakeItemInfo that drops the item.
            string defaultLang = node.Element("Default").Value;

            // Lookup order is the exact language, then its part before the first hyphen, then the
            // default. For lang en-US with Default fr, the queue is en-US, en, fr, and the first
            // Value whose Lang matches one of them wins.
            Queue<string> LangChain = new Queue<string>();
            LangChain.Enqueue(lang);
            if (lang.Contains("-"))
            {
                LangChain.Enqueue(lang.Split('-')[0]);
            }

            LangChain.Enqueue(defaultLang);

            while (LangChain.Count > 0)
            {
                var currentLang = LangChain.Dequeue();
                // Matching is case-sensitive string equality on the Lang text. Every Value
                // examined must have a Lang child, and the chosen one a Str child, or the query
                // throws.
                var query = node.Descendants("Value").Where(n => n.Element("Lang").Value == currentLang).Select(l => new { lang = l.Element("Lang").Value, Str = l.Element("Str").Value });
                if (query.Any())
                {
                    return query.First().Str;
                }
            }

            // Reached when no language in the chain has a matching Value.
            return string.Empty;
        }

        /// <summary>
        /// Serializes the list with JsonConverter and writes it to path, replacing any existing
        /// file. It returns false instead of throwing when deleting, serializing or writing fails.
        /// </summary>
        public bool WriteToJson<T>(List<T> list, string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                // Use stream writer to open and write the file.
                using (StreamWriter outFile = new StreamWriter(path))
                {
                    outFile.Write(JsonConverter<List<T>>.Instance.Serialize(list));
                }

                return true;
            }
            catch (Exception ex)
            {
                // A failed write removes whatever part of the file was written, so no truncated
                // JSON is left for the readers to load.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string function = MethodBase.GetCurrentMethod().Name;
                Log.Warning(className + ">" + function + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Returns an empty list when the file is missing or cannot be parsed, logging only a
        /// warning; otherwise it returns Deserialize's result unchanged.
        /// </summary>
        public List<InstallItem> ReadInstallItemListFromJson(string path)
        {
            List<InstallItem> ItemInfoList = new List<InstallItem>();

            try
            {
                using (StreamReader r = new StreamReader(path))
                {
                    ItemInfoList = JsonConverter<List<InstallItem>>.Instance.Deserialize(r.ReadToEnd());
                    r.Close();
                }
            }
            catch (Exception ex)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string function = MethodBase.GetCurrentMethod().Name;
                Log.Warning(className + ">" + function + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);
            }

            return ItemInfoList;
        }

        /// <summary>
        /// Works like ReadInstallItemListFromJson. getItemInfo relies on this so that a broken
        /// cache file adds nothing instead of failing the source.
        /// </summary>
        public List<ItemInfo> ReadItemInfoListFromJson(string path)
        {
            List<ItemInfo> ItemInfoList;

            try
            {
                using (StreamReader r = new StreamReader(path))
                {
                    ItemInfoList = JsonConverter<List<ItemInfo>>.Instance.Deserialize(r.ReadToEnd());
                    r.Close();
                }
            }
            catch (Exception ex)
            {
                ItemInfoList = new List<ItemInfo>();
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string function = MethodBase.GetCurrentMethod().Name;
                Log.Warning(className + ">" + function + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);

            }

            return ItemInfoList;
        }

        /// <summary>
        /// Policy counterpart used by GetPolicyInfo for cache files; failures give an empty list.
        /// </summary>
        public List<PolicyInfo> ReadPolicyInfoListFromJson(string path)
        {
            List<PolicyInfo> PolicyInfoList;
            try
            {
                using (StreamReader r = new StreamReader(path))
                {
                    PolicyInfoList = JsonConverter<List<PolicyInfo>>.Instance.Deserialize(r.ReadToEnd());
                    r.Close();
                }

            }
            catch (Exception ex)
            {
                PolicyInfoList = new List<PolicyInfo>();
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string function = MethodBase.GetCurrentMethod().Name;
                Log.Warning(className + ">" + function + " : " + ex.Message);
                Log.Verbose(ex.StackTrace);

            }

            return PolicyInfoList;
        }

        /// <summary>
        /// Loads a local XML file and returns the text of the first eulafilename element anywhere
        /// in the tree, or an empty string when there is none. The name match is case-sensitive. A
        /// missing or malformed file throws to the caller, since nothing here catches it.
        /// </summary>
        public string GetEulaFileName(string path)
        {
            XDocument xDoc = XDocument.Load(path);
            string eulaFileName = string.Empty;
            if (xDoc.Descendants().Any(i => i.Name == "eulafilename"))
            {
                eulaFileName = xDoc.Descendants("eulafilename").FirstOrDefault().Value;
            }

            return eulaFileName;
        }

        /// <summary>
        /// MakeItemInfo passes the OS element's ToString() output, so the markup including the tag
        /// is searched. Any DONCR gives ALL. Otherwise the text is split on '/' and the pieces are
        /// checked for the substrings 32 and 64: both present gives ALL, only 32 gives 32bit, only
        /// 64 gives 64bit, and neither gives UNKNOWN. For Win10_32/Win10_64 the result is ALL; for
        /// Win10_64 it is 64bit.
        /// </summary>
        public string GetArchitecture(string elementValue)
        {
            if (elementValue.Contains("DONCR"))
            {
                return "ALL";
            }
            else
            {
                var splitValue = elementValue.Split('/').ToList();
                if (splitValue.Any(i => i.Contains("32")))
                {
                    if (splitValue.Any(i => i.Contains("64")))
                    {
                        return "ALL";
                    }
                }

                // Reached when 32 and 64 are not both present, so at most one of the next two
                // checks can match.
                if (splitValue.Any(i => i.Contains("32")))
                {
                    return "32bit";
                }

                if (splitValue.Any(i => i.Contains("64")))
                {
                    return "64bit";
                }
            }

            return "UNKNOWN";
        }
    }
}
