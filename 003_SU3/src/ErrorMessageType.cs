/*
 * Lists the result codes an operation can end with, banded by hundreds: codes below 100 end
 * without error, the 100s are general, the 200s network, the 300s processing, the 400s
 * verification and the 500s system.
 */
namespace SU3
{
    public enum ErrorMessageType
    {
        Success = 0,
        Cancel = 1,
        /// <summary>The item is already at the current version; nothing was done.</summary>
        Item_AlreadyCurrent = 2,

        Error = 100,
        Error_NeedRetry = 101,
        /// <summary>
        /// Shares 101 with Error_NeedRetry, so the two compare equal and a stored 101 cannot tell
        /// them apart.
        /// </summary>
        Service_Error = 101,

        Network_Error = 201,
        Network_DownloadFail = 202,
        Network_DownloadFileSizeWrong = 203,
        Network_ServerCRCEmpty = 204,
        Network_CRCNotMatch = 205,
        Network_DisallowMobileNetwork = 206,

        Process_Error = 301,
        Process_PackagingFail = 302,
        Process_CompressedFail = 303,
        Process_VerifyTrustFail = 304,
        Process_UnknownInstCmd = 305,
        Process_NoInstallFile = 306,
        Process_MakeXMLFail = 307,
        Process_MakePackageFail = 308,

        Verify_Error = 401,

        System_Error = 501,
        System_LowBattery = 502,
    };
}
