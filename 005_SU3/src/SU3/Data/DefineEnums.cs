/*
 * Enums for HTTP step results, mobile-network permission and download-center result codes.
 */
namespace SU3.Data
{
    public enum HttpResult
    {
        Success,
        Fail,
        Continue
    }

    public enum AllowMobileNetwork
    {
        Allow,
        Deny,
        OnlyExecute
    }

    internal enum DCResultCode
    {
        Success,
        NotFound = 404
    }
}
