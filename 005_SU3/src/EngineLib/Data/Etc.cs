//-----------------------------------------------------------------------------
// -- ORCA 관련 Param Class
namespace EngineLib.Data
{
    /// <summary>
    /// Every member is a settable reference with no default, so any section the reply leaves out
    /// stays null and must be checked before use.
    /// </summary>
    public class ORCAInfoResp
    {
        public string XmlVersion { get; set; }
        public string Result { get; set; }

        public string SN { get; set; }
        public string REGION { get; set; }
        public string OS { get; set; }
        public string LANG { get; set; }
        public string CLIENTVERSION { get; set; }

        public TypeFail FailInfo { get; set; }
        public TypeSWItemList HDM { get; set; }
        public TypeSWItemList ADDSW { get; set; }
        public TypeSWItemList PATCH { get; set; }
        public TypeSWItemList DOWNLOADONLY { get; set; }

        public TypeSWItemList SELFUPDATE { get; set; }
        public TypePolicyInfo POLICY { get; set; }
        public TypeMessageList POLICYURL { get; set; }
    }

    public class BIOSInfoReq
    {
        public string SerialNumber { get; set; }
        public string BIOSVersion { get; set; }
    }
    //                Key             Type    Req/Opt Max 1   Description
    //BIOSPacket      ID              String  M       1       BIOS ID
    //                Version         String  M       1       BIOS Version
    //                FilePathName    String  M       1       BIOS 파일명
    //                FileSize        Int     M       1       BIOS 파일사이즈
    //                AutoInstall     String  M       1       자동설치여부       
    public class BIOSInfoResp
    {
        public string ID { get; set; }
        public string Version { get; set; }
        public string FilePathName { get; set; }
        /// <summary>
        /// Held as int, unlike the unsigned FileSize on update contents, so a file above
        /// int.MaxValue (about 2 GB) cannot be carried here.
        /// </summary>
        public int FileSize { get; set; }
        /// <summary>
        /// A string here, while the update contents carry AutoInstall as int, so compare it as
        /// text.
        /// </summary>
        public string AutoInstall { get; set; }
    }
    //                <OutPut ===========================================>    
    //<UWARESULTINFO>                                               M       1
    //<APPID>       임의의 UWA APP ID                               M       1
    //<PFN>         Prodict family name                             M       1
    //<VERSION>     ClientAgent Version                             M       1
    //</UWARESULTINFO>

    public class UWAInfoResp
    {
        /// <summary>
        /// The table above marks all three as mandatory; this class enforces none of them.
        /// </summary>
        public string AppID { get; set; }
        public string PFN { get; set; }
        public string Version { get; set; }
    }
}
