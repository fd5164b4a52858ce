/*
 * Checks a version by family name. It looks up the installed version for the name in vf.Root
 * through SU3CondEnvUtil and ranks it against the required version in vf.Attribute.
 */
using SU3.Error;
using System;
using Serilog;
using SU3.Information;
using System.Reflection;
using EngineLib.Utils;

namespace SU3.Utils
{
    class VerifyUWAID : Verify
    {
        public VerifyUWAID() : base()
        {
        }

        /// <summary>
        /// currentVersion is set to the looked-up text even when that text is empty; an empty text
        /// gives NOT_INSTALLED.
        /// </summary>
        private VerifyResult TestResult(string root, string versionStr, ref string currentVersion)
        {
            int compareResult = 0;
            string def = SU3CondEnvUtil.GetUWAVersionByFamilyName(root);

            currentVersion = def;

            Log.Debug($"VerifyUWAID(Root: {root}, Version: {versionStr}, CurrentVersion : {currentVersion}");
            if (string.IsNullOrEmpty(def))
            {
                return VerifyResult.NOT_INSTALLED;
            }

            // The arguments are (installed, required). A positive result maps to
            // UPPER_VERSION_INSTALLED and a negative one to LOWER_VERSION_INSTALLED, the reverse
            // order of VerifyDrvVer.
            compareResult = SU3Comparer.CompareStringVersion(def, versionStr);
            if (compareResult > 0)
            {
                return VerifyResult.UPPER_VERSION_INSTALLED;
            }
            else if (compareResult < 0)
            {
                return VerifyResult.LOWER_VERSION_INSTALLED;
            }
            return VerifyResult.CURRENT_VERSION_INSTALLED;
        }

        public override VerifyResult GetResult(VerifyValue vf, ref string currentVersion)
        {
            try
            {
                string root = vf.Root;
                string versionStr = vf.Attribute;                

                // Any exception from the lookup or the comparison is logged and gives
                // NOT_SUPPORTED.
                return TestResult(root, versionStr, ref currentVersion);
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
