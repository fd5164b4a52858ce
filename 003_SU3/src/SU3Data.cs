using System;
using System.Xml.Serialization;

namespace SU3
{
    /// <summary>
    /// Order defines each member's number (BRA=0 ... THA=23); reordering changes what stored or
    /// sent values mean.
    /// </summary>
    [Serializable]
    public enum Language
    {
        BRA,
        CHS,
        CHT_HK,
        CHT_TW,
        DAN,
        DUT,
        ENG_UK,
        ENG,
        FIN,
        FRE_CA,
        FRE,
        GER,
        HUN,
        ITA,
        JPN,
        KOR,
        NOR,
        POL,
        POR,
        RUS,
        SPA_MX,
        SPA,
        SWE,
        THA,
    };

    #region Status
    /// <summary>
    /// Implicit values from 0, so appending is safe and inserting is not.
    /// </summary>
    [Serializable]
    public enum InstallResultType
    {
        NOT_SUPPORTED,
        INSTALL_AVAILABLE,
        INSTALLED,
        UPDATE_AVAILABLE,
        /// <summary>No result: the item has no install state to show.</summary>
        Default
    }

    /// <summary>
    /// 다운로드 단계를 구분한다
    /// </summary>
    [Serializable]
    public enum InstallStage
    {
        Start,
        Download,
        Process,
        Verify,
        History,
        End,
        BulkWorkFinished,
        /// <summary>A marker queued behind resumed items; it is not an item and is never reported.</summary>
        Emergency
    };

    /// <summary>
    /// The only enum here without [Serializable]; None is last, so its value is 2, not 0.
    /// </summary>
    public enum DownloadStage
    {
        Download,
        Packaging,
        None,
        /// <summary>The item's archive is unpacked and removed.</summary>
        Clean,
    }

    /// <summary>
    /// Engine Install 상태
    /// </summary>
    [Serializable]
    public enum InstallStatus
    {
        Ready,
        Cancel,
        InProgress,
        Reboot,
        RebootNow,
        Shutdown,
        Done,
        Error,
        Retry,
        /// <summary>Installed; a reboot must come before it is verified.</summary>
        BulkInstalled,
        /// <summary>An older version was installed; a reboot must come before it is verified.</summary>
        Downgraded,
        /// <summary>Queued; its turn has not come yet.</summary>
        Waiting,
        /// <summary>Installed before this run; progress reports leave it as it is.</summary>
        Preinstall
    }

    /// <summary>
    /// Engine Download 상태
    /// </summary>
    [Serializable]
    public enum DownloadStatus
    {
        Ready,
        Cancel,
        InProgress,
        Done,
        Error
    }
    #endregion

    #region Options
    /// <summary>
    /// 다운로드 대상 Software를 구분한다
    /// </summary>
    [Serializable]
    public enum SWCate
    {
        Driver,
        App,
        UWA,
        APPLICATION,
        RE_INSTALL,
        Unknown
    };

    [Serializable]
    public enum Mode
    {
        System,
        Light,
        Dark
    }
    #endregion
}
