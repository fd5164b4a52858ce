/*
 * Checks the driver version of the first matching device from a list of hardware IDs, ranking the
 * installed version against the required one.
 */
using System;
using System.Reflection;
using Serilog;
using SU3.Information;
using SU3.Error;
using System.Linq;

namespace SU3.Utils
{
    internal class VerifyDrvVer : Verify
    {
        public VerifyDrvVer() : base()
        {
        }

        /// <summary>
        /// vf.Root holds hardware IDs separated by semicolons, and vf.Attribute holds the required
        /// version. Each non-empty ID is trimmed and queried; when several resolve, the last one in
        /// the list is used. An exception anywhere returns NOT_SUPPORTED, possibly after
        /// currentVersion was already set.
        /// </summary>
        public override VerifyResult GetResult(VerifyValue vf, ref string currentVersion)
        {
            try
            {
                string hwids = vf.Root;
                string param = vf.Attribute;
                DriverInformation tempDriver = null;
                string userDeviceID = string.Empty;

                foreach (string hwid in hwids.Split(';'))
                {
                    if(string.IsNullOrEmpty(hwid)) { continue; }
                    DriverInformation compareDriver  = new DriverInfoSetupAPI().GetDeviceDriverInfo(hwid.Trim());

                    if (compareDriver != null)
                    {
                        userDeviceID = hwid;
                        tempDriver = compareDriver;
                    }
                }

                if (tempDriver == null)
                {
                    // With no matching device, the word ALWAYS anywhere in the root text, in any
                    // case, gives NOT_INSTALLED instead of NOT_SUPPORTED. For example,
                    // PCI\VEN_1;ALWAYS with no such device gives NOT_INSTALLED.
                    if (hwids.ToUpper().Contains("ALWAYS"))
                    {
                        return VerifyResult.NOT_INSTALLED;
                    }

                    return VerifyResult.NOT_SUPPORTED;
                }

                string deviceVer = tempDriver.Version;

                
                // The device version is passed back before the empty check below, so it is set
                // even when empty.
                currentVersion = deviceVer;

                Log.Debug($"HWID: {userDeviceID}, Param: {param}, Device: {deviceVer}");

                if (string.IsNullOrEmpty(deviceVer))
                {
                    Log.Debug($"Not exist device.({userDeviceID})");
                    return VerifyResult.NOT_INSTALLED;
                }

                // The arguments are (required, installed). A positive result maps to
                // LOWER_VERSION_INSTALLED, zero to CURRENT_VERSION_INSTALLED, and negative to
                // UPPER_VERSION_INSTALLED. VerifyUWAID and VerifyFileVer pass the installed value
                // first and flip the mapping to match.
                int compareResult = SU3Comparer.CompareStringVersion(param, deviceVer);
                if (compareResult > 0)
                {
                    return VerifyResult.LOWER_VERSION_INSTALLED;
                }
                else if (compareResult == 0)
                {
                    return VerifyResult.CURRENT_VERSION_INSTALLED;
                }
                else
                {
                    return VerifyResult.UPPER_VERSION_INSTALLED;
                }
            }
            catch (Exception e)
            {
                var ClassName = MethodBase.GetCurrentMethod().ReflectedType.Name;
                var MethodName = MethodBase.GetCurrentMethod().Name;
                Log.Error(ClassName + ">" + MethodName + " : " + e.Message);
                Log.Verbose(e.StackTrace);
            }
            return VerifyResult.NOT_SUPPORTED;
        }
    }
}
