using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using SU3.Utils;

namespace SU3
{
    /// <summary>
    /// One item's place in an install or download run; sent to the client as JSON. Stage and
    /// Status are fields, so they can be parsed straight into with Enum.TryParse.
    /// </summary>
    public class InstallItemInfo
    {
        public Guid Guid { get; set; }

        public string CISCode { get; set; }

        /// <summary>Progress in percent, or an ErrorMessageType code once the item has ended.</summary>
        public int Percentage { get; set; }

        public int ProcessStep { get; set; }

        public InstallStage Stage;

        public InstallStatus Status;

        public SWCate Category { get; set; }

        public string ModelRev { get; set; }

        public string Title { get; set; }
    }
}

namespace SU3.Information
{
    /// <summary>
    /// One item of a data source, as read from its XML and kept in the JSON caches.
    /// </summary>
    public class ItemInfo
    {
        public DataSourceType DataSourceType { get; set; }
        public Guid Guid { get; set; }
        /// <summary>11 characters of CIS followed by 2 of revision.</summary>
        public string CISCode { get; set; }
        public string ItemType { get; set; }
        public string DisplayName { get; set; }
        public string InstallType { get; set; }
        public string InstallPath { get; set; }
        public string InstallFile { get; set; }
        public string InstallPara1 { get; set; }
        public string InstallPara2 { get; set; }
        public long InstallOrgFileSize { get; set; }
        public long InstallFileSize { get; set; }
        public string MediaType { get; set; }
        public string MediaSubCate { get; set; }
        public int MediaSequence { get; set; } = 20000;
        public CheckType VerifyType { get; set; }
        public string VerifyRoot { get; set; }
        public string VerifyAttribute { get; set; }
        public string VerifyPara1 { get; set; }
        public string VerifyPara2 { get; set; }
        /// <summary>';'-separated CIS prefixes of the items this one checks devices for.</summary>
        public string AND { get; set; }
        public string FURL { get; set; }
        public string Version { get; set; }
        public string CurrentVersion { get; set; }
        public string MultiLangTitle { get; set; }
        public string MultiLangDesc { get; set; }
        public SWCate SWCate2 { get; set; }
        public string Keyword { get; set; }
        public string Thumbnail { get; set; }
        public string Screenshot1 { get; set; }
        public string Screenshot2 { get; set; }
        public string Screenshot3 { get; set; }
        public string Architecture { get; set; }
        public string TargetCISCode { get; set; }
        public bool AutoInstall { get; set; }
        public List<InstallCommand> PatchSequence { get; set; }
        public List<ProcInfo> _procCondition = new List<ProcInfo>();
        public string ModelRev { get; set; }
        public XElement XmlElement { get; set; }
        public string downloadPath { get; set; }
        public ItemStatus status { get; set; } = new ItemStatus();

        public string CIS { get { return CISCode.Substring(0, 11); } }
        public string REV { get { return CISCode.Substring(11, 2); } }
        public List<ProcInfo> ProcCondition { get { return _procCondition; } }
        public VerifyValue Verify { get { return new VerifyValue(VerifyRoot, VerifyAttribute, VerifyPara1, VerifyPara2); } }
        public IEnumerable<string> Screenshot { get { return new List<string> { Screenshot1, Screenshot2, Screenshot3 }; } }
        public List<InstallCommand> getInstCmd { get { return PatchSequence; } }

        public VerifyResult getVerifyResult() { return status.VerifyResult; }
        public void setVerifyResult(VerifyResult result) { status.VerifyResult = result; }
        public ConditionResult getUpdateResult() { return status.ConditionResult; }
        public void setUpdateResult(ConditionResult result) { status.ConditionResult = result; }
        public void setVerifyRoot(string root) { VerifyRoot = root; }
    }

    /// <summary>One XML (or its JSON cache) of a data source revision.</summary>
    public class XMLInfo
    {
        public string hashCode { get; set; }
        public string fURL { get; set; }
    }

    /// <summary>
    /// An item to download: for a bulk install (guid, fURL, filePath, installFile) or for the
    /// download center (CIS, Rev, the server, archive and extract locations).
    /// </summary>
    public class DownloadItem : InstallItemInfo
    {
        public Guid guid;
        public string fURL;
        public string filePath;
        public string installFile;

        public DownloadItem()
        {
        }

        public DownloadItem(Guid guid, string fURL, string filePath, string installFile)
        {
            this.guid = guid;
            this.Guid = guid;
            this.fURL = fURL;
            this.filePath = filePath;
            this.installFile = installFile;
        }

        public string CIS { get; set; }
        public string Rev { get; set; }
        public string FURL { get; set; }
        public string Thumbnail { get; set; }
        public FileInfo SvrFileInfo { get; set; }
        public FileInfo LocalCompressFileInfo { get; set; }
        public DirectoryInfo LocalExtractDirectory { get; set; }
    }

    public class ProcessItem
    {
        public Guid guid;
        public string installFile;
        public string installPara1;
        public string installPara2;
        public List<InstallCommand> instCmdList;

        public ProcessItem(Guid guid, string installFile, string installPara1, string installPara2, List<InstallCommand> instCmdList)
        {
            this.guid = guid;
            this.installFile = installFile;
            this.installPara1 = installPara1;
            this.installPara2 = installPara2;
            this.instCmdList = instCmdList;
        }

        public string installPath { get; set; }
        public int ProcessStep { get; set; }
    }

    public class VerifyItem
    {
        public VerifyItem(string cis, string rev, VerifyValue verify)
        {
            CIS = cis;
            REV = rev;
            Verify = verify;
        }

        public string CIS { get; }
        public string REV { get; }
        public VerifyValue Verify { get; }
    }

    /// <summary>A driver as the client lists it.</summary>
    public class DriverDisplayName
    {
        public string CIS { get; set; }
        public string REV { get; set; }
        public string CISCode { get { return CIS + REV; } }
        public string Thumbnail { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public InstallStage Stage { get; set; }
        public string Version { get; set; }
        public string Architecture { get; set; }
        public string MultiLangDesc { get; set; }
        public string Keyword { get; set; }
        public SWCate SWCate { get; set; }
        public InstallResultType ResultStatus { get; set; }
        public ErrorMessageType ErrorType { get; set; }
    }

    /// <summary>An application as the client lists it.</summary>
    public class AppDisplayName
    {
        public string CIS { get; set; }
        public string REV { get; set; }
        public string CISCode { get { return CIS + REV; } }
        public SWCate SWCate { get; set; }
        public string Thumbnail { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public string Keyword { get; set; }
        public string StoreID { get; set; }
        public InstallResultType Status { get; set; }
    }

    /// <summary>One item's details for the client's detail page.</summary>
    public class ItemDetailInfo
    {
        public Guid Guid { get; set; }
        public string DataSourceType { get; set; }
        public string CIS { get; set; }
        public string REV { get; set; }
        public SWCate SWCate { get; set; }
        public string MediaType { get; set; }
        public string Version { get; set; }
        public long Size { get; set; }
        public string Keyword { get; set; }
        public bool Export { get; set; }
        public string MultiLangTitle { get; set; }
        public string MultiLangDesc { get; set; }
        public string Thumbnail { get; set; }
        public IEnumerable<string> ScreenShot { get; set; } = new List<string>();
    }

    /// <summary>One install or update of the history list.</summary>
    public class HistoryInfo
    {
        public Guid Guid { get; set; }
        /// <summary>"yyyy-MM-dd HH:mm:ss", so it sorts as text.</summary>
        public string Date { get; set; }
        public string DriverName { get; set; }
        public int Result { get; set; }
        public bool Retry { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
    }

    /// <summary>The model a download-center bundle is made for.</summary>
    public class DownloadTargetInfo
    {
        public string ModelName { get; set; }
        public string ModelCode { get; set; }
        public string OS { get; set; }
    }
}

namespace SU3
{
    /// <summary>A download-center request: its id and the drivers to download.</summary>
    public class DownloadSWReqParam
    {
        public System.Guid Id { get; set; }
        public System.Collections.Generic.List<SU3.Information.DriverDisplayName> SW { get; set; }
    }

    /// <summary>A download-center request that has ended.</summary>
    public class DownloadSWRespParam
    {
        public System.Guid Id { get; set; }
    }

    /// <summary>The progress of one item of a download-center request.</summary>
    public class DownloadSWProgress
    {
        public System.Guid ReqId { get; set; }
        public DownloadStage Stage { get; set; }
        public InstallItemInfo ItemInfo { get; set; }
    }
}
