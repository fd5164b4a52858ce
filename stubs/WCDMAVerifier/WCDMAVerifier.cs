// Stand-in for the WWAN (WCDMA) modem wrapper, a device this machine does not have: it finds no
// modem of any model, so the WCDMA conditions report "not available".
namespace Wrapper
{
    public class WCDMAVerifier
    {
        private string _lastError = string.Empty;

        public bool Exist(string model)
        {
            _lastError = "No WCDMA modem of model " + model + " is present.";
            return false;
        }

        public string GetVersion(string model)
        {
            _lastError = "No WCDMA modem of model " + model + " is present.";
            return string.Empty;
        }

        public string GetLastError()
        {
            return _lastError;
        }
    }
}
