/*
 * Checks hardware presence for a semicolon-separated list of hardware IDs in vf.Root.
 */
using System;
using System.Reflection;
using Serilog;
using SU3.Information;
using SU3.Error;

namespace SU3.Utils
{
    internal class VerifyHWExist : Verify
    {
        public VerifyHWExist() : base()
        {
        }

        /// <summary>
        /// IDs are tried in order, untrimmed, skipping empty ones; the first that resolves to
        /// driver data returns NOT_INSTALLED at once. Only when none resolves does it return
        /// CURRENT_VERSION_INSTALLED and pass back vf.Attribute as currentVersion, so an empty list
        /// gives that result. Exceptions give NOT_SUPPORTED.
        /// </summary>
        public override VerifyResult GetResult(VerifyValue vf, ref string currentVersion)
        {
            try
            {
                string hwid = vf.Root;                

                Log.Debug($"HWID: {hwid}");
                foreach (var driverID in hwid.Split(';'))
                {
                    if (string.IsNullOrEmpty(driverID)) { continue; }
                    if(new DriverInfoSetupAPI().GetDeviceDriverInfo(driverID) != null)
                    {
                        Log.Debug($"HW is not exist.({hwid}");
                        return VerifyResult.NOT_INSTALLED;
                    }
                }

                currentVersion = vf.Attribute;

                return VerifyResult.CURRENT_VERSION_INSTALLED;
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
