/*
 * Enums for update data sources, check and process kinds, condition parameters and operators,
 * power status and install command kinds.
 */
namespace SU3.Information
{
    public enum DataSourceType
    {
        HDM,
        ADDSW,
        PATCH,
        SELFUPDATE,
        POLICY,
        OEM,
    }

    public enum CheckType
    {
        FileVer, 
	    FileExist,
	    RegVer,
	    HWExist,
	    DrvVer,
	    NoVerify,
        UWAID,
        UNKNOWN
    }

    public enum PolicyType
    {
        /// <summary>
        /// UNKNOWN is 0, so a PolicyType field left at its default reads as UNKNOWN.
        /// </summary>
        UNKNOWN,
        CheckSubItem,
        Highlight,
        NoDisplay,
        NoExport
    }
    
    public enum ProcType
    {
        /// <summary>
        /// Every member has an explicit number, so reordering keeps its value, and a new member
        /// needs its own number.
        /// </summary>
        UNKNOWN      = 0, 
	    BIOS		 = 1,
	    DEVICE_DRIVER= 2,
	    FILE_PRESENCE= 3,
	    FILE_VERSION = 4,
	    REG_KEY_PRESENCE = 5,
	    REG_VALUE    = 6,
	    FW_EXIST     = 7,
	    FW_VERSION   = 8,
        DEVICE_PRESENCE = 9,
        WCDMA_EXIST     = 10,
        WCDMA_VERSION   = 11,
        MICOM_VERSION   = 12,
        UWA_VERSION   = 13
    } ;
    
    public enum SU3CondParamName
    {
	    /// <summary>
	    /// Numbering starts at 1 and counts up, so UWAVersion is 17 and NotDefined is 18; the
	    /// default value 0 names no member.
	    /// </summary>
	    BIOSVersion = 1,
	    DriverVersion,
	    FileVersion,
	    RegValue,
        FWVersion,
        WCDMAVersion,
        MICOMVersion,
        HWID,
        FullFilePath,
	    RegKey,
        VendorID,
	    ModelName,
        RegValueName,
        RegValueType,
	    ProductID,
        PackageFamilyName,
        UWAVersion,
        NotDefined
    }

    public enum SU3OPType
    {
	    /// <summary>
	    /// Starts at 1, so NotDefined is 4 and 0 names no member.
	    /// </summary>
	    OpRelation = 1,
	    OpExist,
	    BaseOp,
        NotDefined
    }
    
    public enum SU3OPValue
    {
	    /// <summary>
	    /// Counts up from 1, so EQ is 5, AND is 9 and NotDefined is 11.
	    /// </summary>
	    LT = 1,
	    GT,
	    LE,
        GE,
        EQ,
        NE,
        Y,
        N,
	    AND,
	    OR,
        NotDefined
    }

    public enum ACLineStatus : byte
    {
        Offline,   // ex) Battery
        Online,    // ex) ACAdapter
        Unknown = 255
    }

    public enum BatteryFlag : byte
    {
        /// <summary>
        /// Each named status except Unknown is a single bit, so Low plus Charging is 0x0A; Unknown
        /// at 255 sets every bit of the byte.
        /// </summary>
        High = 0x01,
        Low = 0x02,
        Critical = 0x04,
        Charging = 0x08,
        NoSystemBattery = 0x80,
        Unknown = 255
    }

    public enum InstCmdType
    {
        UNKNOWN,
        GENERAL_EXECUTION,
        WAIT,
        REBOOT,
        SHUTDOWN
    }
}
