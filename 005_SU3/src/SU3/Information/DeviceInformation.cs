using System;
using System.Collections.Generic;
using System.Management;
using System.Linq;

namespace SU3.Information
{
    /// <summary>
    /// class Driver Information
    /// </summary>
    public class DriverInformation
    {
        /// <summary>
        /// hwId
        /// </summary>
        private readonly string _hwId = string.Empty;
        /// <summary>
        /// deviceId
        /// </summary>
        private readonly string _deviceId = string.Empty;
        /// <summary>
        /// Driver Version
        /// </summary>
        private readonly string _driverVersion = string.Empty;
        /// <summary>
        /// Provider
        /// </summary>
        private readonly string _driverProvider = string.Empty;
        /// <summary>
        /// Device Name
        /// </summary>
        private readonly string _devName = string.Empty;

        /// <summary>
        /// Readonly variable for Hardware Id
        /// </summary>
        public string HWID
        { get { return _hwId; } }

        /// <summary>
        /// Readonly variable for Device Id
        /// </summary>
        public string DeviceID
        { get { return _deviceId; } }
        /// <summary>
        /// Driver version for this Driver
        /// </summary>
        public string Version
        { get { return _driverVersion; } }
        /// <summary>
        /// Provider Name for this Driver
        /// </summary>
        public string Provider
        { get { return _driverProvider; } }
        /// <summary>
        /// Device Name for this Driver
        /// </summary>
        public string DevName
        { get { return _devName; } }

        /// <summary>
        /// Driver File Information Constructor
        /// </summary>
        /// <param name="hwId">Given HardwareID</param>
        /// <param name="deviceId">Device ID</param>
        /// <param name="driverVersion">Driver Version</param>
        /// <param name="driverProvider">Driver Provider Name</param>
        /// <param name="devName">Device Name</param>
        public DriverInformation(string hwId, string deviceId, string driverVersion, string driverProvider, string devName = "")
        {
            this._hwId = hwId;
            this._deviceId = deviceId;
            this._driverVersion = driverVersion;
            this._driverProvider = driverProvider;
            this._devName = devName;

            // Force to make MS's driver to have version "0"
            if (driverProvider.ToUpper() == "MICROSOFT")
                this._driverVersion = "0";
        }
    }

    /// <summary>
    /// DeviceInformation Class
    /// </summary>
    public class DeviceInformation
    {
        /// <summary>
        /// singleton instance value
        /// </summary>
        private static DeviceInformation _instance;

        /// <summary>
        /// List of DriverInformation
        /// </summary>
        private List<DriverInformation> _drivers;

        /// <summary>
        /// (key, value) -> (hardwareID, All) relation
        /// </summary>
        private Dictionary<string, string> _devices;

        /// <summary>
        /// singleton
        /// </summary>
        public static DeviceInformation Instance
        {
            // Double-checked lock, so only one instance is built, and the WMI scan it runs happens
            // once even when several threads ask at the same time.
            get
            {
                if (_instance == null)
                {
                    lock (_sync)
                    {
                        if (_instance == null)
                        {
                            _instance = new DeviceInformation();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// singleton : private constructor
        /// </summary>
        private DeviceInformation()
        {
            // Construction fills the driver list at once, so Drivers holds data from the first
            // access.
            Refresh();
        }

        /// <summary>
        /// Fetch the latest driver information written on Windows's registry tree
        /// </summary>
        private void Refresh()
        {
            // Lists are cleared rather than replaced, so callers holding the list returned by
            // Drivers see the refreshed contents.
            if (_drivers == null)
            {
                _drivers = new List<DriverInformation>();
            }
            else
            {
                _drivers.Clear();
            }

            if (_devices == null)
            {
                _devices = new Dictionary<string, string>();
            }
            else
            {
                _devices.Clear();
            }

            ManagementObjectSearcher searcher = null;

            try
            {
                searcher = new ManagementObjectSearcher($"select DeviceID, HardwareID, DriverVersion, DriverProviderName from win32_pnpsigneddriver where DeviceID is not NULL");

                // Only the first entry per DeviceID is kept. A device reported by several signed
                // drivers keeps the first one WMI returns.
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    // If the driver does not exist
                    if (!_drivers.Any(i => i.DeviceID == obj["DeviceID"].ToString().ToUpper()))
                    {
                        string hardwareId = obj["HardwareID"] == null ? string.Empty : obj["HardwareID"].ToString().ToUpper();
                        string deviceId = obj["DeviceID"] == null ? string.Empty : obj["DeviceID"].ToString().ToUpper();
                        string driverVersion = obj["DriverVersion"] == null ? string.Empty : (obj["DriverVersion"]).ToString();
                        string driverProvider = obj["DriverProviderName"] == null ? string.Empty : (obj["DriverProviderName"]).ToString();
                        _drivers.Add(new DriverInformation(hardwareId, deviceId, driverVersion, driverProvider));
                    }
                }

                // Any WMI failure leaves the list with whatever was read before the failure, and
                // nothing is logged.
                if (searcher != null) searcher.Dispose();
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// rescan all the information from topology
        /// </summary>
        public void Init()
        {
            Serilog.Log.Information("Start DeviceInformation");
            Refresh();
            Serilog.Log.Information("End DeviceInformation");
        }

        /// <summary>
        /// Get only the Hardware ID and driver version pair
        /// </summary>
        /// <param name="hwId">Given Hardware ID</param>
        /// <returns>DriverInformation, driver version value will be '0' if there was no driver for the device</returns>
        public DriverInformation GetCurrentDriverInformation(string hwId)
        {
            // Default result when nothing matches or the query fails: version "0" with empty IDs.
            DriverInformation ret = new DriverInformation("", "", "0", "");
            ManagementObjectSearcher searcher = null;
            try
            {
                /************************** Section A ***************************/
                // DeviceID 먼저 검색
                // EX) BTH\MS_RFCOMM\7&11A9190B&0&0000
                // DeviceID가 None일수도 있음.
                // Backslashes and single quotes are escaped for the WQL LIKE literal. The trailing
                // % matches any DeviceID that starts with hwId.
                searcher = new ManagementObjectSearcher($"select HardWareID, DeviceID, DriverVersion, DriverProviderName from win32_pnpsigneddriver where deviceid like '{hwId.Replace("\\", "\\\\").Replace("'", "\\'")}%'");
                // These options are set but never passed to the searcher, so they have no effect.
                EnumerationOptions options = new EnumerationOptions();
                options.DirectRead = true;
                options.ReturnImmediately = true;
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    ret = new DriverInformation((obj["HardwareID"] ?? "").ToString().ToUpper(), (obj["DeviceID"] ?? "").ToString(),
                                                                    (obj["DriverVersion"] ?? "0").ToString(), (obj["DriverProviderName"] ?? "").ToString());

                    // 제조사 버전일때 리턴
                    if (ret.Provider.ToUpper() != "MICROSOFT" && ret.Version != "0")
                        return ret;
                }
                /************************** Section B ***************************/
                // HardwareId롱 검색
                // Ex) BTH\MS_RFCOMM
                searcher.Dispose();
                searcher = new ManagementObjectSearcher($"select HardWareID, DeviceID, DriverVersion, DriverProviderName from win32_pnpsigneddriver where hardwareId like '{hwId.Replace("\\", "\\\\").Replace("'", "\\'")}%'");
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    ret = new DriverInformation((obj["HardwareID"] ?? "").ToString().ToUpper(), (obj["DeviceID"] ?? "").ToString(),
                                                                    (obj["DriverVersion"] ?? "0").ToString(), (obj["DriverProviderName"] ?? "").ToString());

                    // 제조사 버전일때 리턴
                    if (ret.Provider.ToUpper() != "MICROSOFT" && ret.Version != "0")
                        return ret;
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error($"Error : GetCurrentDriverInformation {hwId}, Msg : {e.Message}");
            }
            finally
            {
                if (searcher != null) searcher.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Is This Device Existing??
        /// </summary>
        /// <param name="hwId">Hardware Id</param>
        /// <returns>FALSE if there is no hardware</returns>
        public bool IsCurrentExistHW(string hwId)
        {
            // True if any signed driver has a DeviceID starting with hwId. Same prefix match and
            // escaping as above.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher($"select HardWareID, DriverVersion from win32_pnpsigneddriver where deviceid like '{hwId.Replace("\\", "\\\\").Replace("'", "\\'")}%'");
            bool result = false;
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                result = true;
                break;
            }

            if (searcher != null) searcher.Dispose();
            return result;
        }

        /// <summary>
        /// Return drivers
        /// </summary>
        public List<DriverInformation> Drivers
        {
            get { return _drivers; }
        }

        private static object _sync = new object();
    }
}
