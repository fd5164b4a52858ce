/*
 * Defines the codes that both sides of the SU3 message exchange share: message kinds, request
 * statuses, engine states and signal kinds. IPCMessage and EngineStatus give every member an
 * explicit number, so adding a member leaves existing values unchanged. IPCStatus and
 * IPCSignalType number their members implicitly from 0, so their order is their value.
 */
namespace SU3
{
    /// <summary>
    /// Values 0 to 3 are connection and status messages, 4 is the general reply and 5 starts the
    /// engine. 6 to 47 are the individual requests, settings and cancels.
    /// </summary>
    public enum IPCMessage
    {
        HeartBeat = 0,
        InitializeClientInfo = 1,
        CheckStatus = 2,
        Unknown = 3,

        // 범용 response
        ACK = 4,

        // 초기화 코드
        InitializeEngine = 5,

        // 개별 request & response code
        RequestSerialNumber = 6,
        SetSerialNumber = 7,
        RequestLanguage = 8,
        RequestDriverList = 9,
        RequestDriverDetail = 10,
        RequestAppList = 11,
        RequestInstallItem = 12,
        RequestUpdateItem = 13,
        RequestSystemShutdown = 14,
        RequestSystemReboot = 15,
        RequestResumeInstallItem = 16,
        RequestResumeList = 17,
        CancelAll = 18,
        CancelDownload = 19,
        CancelInstall = 20,
        CancelBulkDownload = 21,
        CancelServiceDriverDownload = 22,
        CheckPrerequisite = 23,
        EngineIdle = 24,
        EngineRunning = 25,
        RequestModelListByKeyword = 26,
        RequestSupportedOSByModel = 27,
        RequestModelCodeByName = 28,
        RequestDownloadSWList = 29,
        RequestBulkDownload = 30,
        RequestSingleDownload = 31,
        RequestSettingInfo = 32,
        SetDownloadPath = 33,
        RequestHistoryList = 34,
        SetTutorial = 35,
        SetEULA = 36,
        SetAutoUpdate = 37,
        SetNotification = 38,
        SetMobileNetwork = 39,
        SetTemporaryExecute = 40,
        SetTestSetting = 41,
        SendServiceLog = 42,
        RequestOpenSingleDownload = 43,
        RequestOpenModelDownload = 44,
        CheckQuavilorPC = 45,
        SetMode = 46,
        SetLanguage = 47,
    };

    /// <summary>
    /// Implicitly numbered: Ready is 0 and Retry is 6, so a new member placed before Retry changes
    /// Retry's value.
    /// </summary>
    public enum IPCStatus
    {
        Ready,
        InProgress,
        Reboot,
        Shutdown,
        End,
        Error,
        /// <summary>Ended without a result; the request is to be made again later.</summary>
        Retry,
    };

    public enum EngineStatus
    {
        BUSY = 0,
        IDLE = 1,
        NOT_SUPPORT = 2,
        NEED_SERIALNUMBER = 3,
        NEED_EULA = 4,
        NEED_REBOOT = 5,
        NEED_SHUTDOWN = 6,
        NEED_RESUME = 7,
        NEED_TUTORIAL = 8,
        NEED_SELFUPDATE = 9,
        NETWORK_ERROR = 10,
        SYSTEM_ERROR = 11,
        CONFIRM_MOBILENETWORK = 12,
    }

    /// <summary>
    /// Only the first member is set and the rest follow in order, so SU3_PROGRESS_SIGNAL is 5 and
    /// moving a member renumbers every member after it.
    /// </summary>
    public enum IPCSignalType
    {
        SU3_REQUEST_SIGNAL = 0,
        SU3_RESPONSE_SIGNAL,
        SU3_REQUEST_ACK_SIGNAL,
        SU3_RESPONSE_ACK_SIGNAL,
        SU3_HEART_BEAT_SIGNAL,
        SU3_PROGRESS_SIGNAL,
    };
}
