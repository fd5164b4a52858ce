/*
 * Checks file presence. It reports CURRENT_VERSION_INSTALLED when the file named by vf.Root
 * exists, looking first through the normal file system view and, on a miss, again with WOW64
 * redirection turned off.
 */
using System;
using System.IO;
using System.Reflection;
using Serilog;
using SU3.Information;
using SU3.Error;
using EngineLib.Utils;

namespace SU3.Utils
{
    internal class VerifyFileExist : Verify
    {
        public VerifyFileExist() : base()
        {
        }

        /// <summary>
        /// A root in RecVolFileInfo form is tested through that class. Any other root goes through
        /// GetPathEnvVarbyArch for the chosen view and has its environment variables expanded
        /// before File.Exists.
        /// </summary>
        private VerifyResult TestVerifyValue(VerifyValue vf, bool wow64Disabled = false)
        {
            string root = vf.Root;
            Log.Debug($"VerifyFileExist({root})");

            if (RecVolFileInfo.IsRecVolInfoString(root))
            {
                RecVolFileInfo recInfo = new RecVolFileInfo(root);
                if (recInfo.Exist)
                {
                    Log.Debug("File is exist.");
                    return VerifyResult.CURRENT_VERSION_INSTALLED;
                }
            }
            else
            {
                root = Environment.ExpandEnvironmentVariables(SU3CondEnvUtil.GetPathEnvVarbyArch(root, wow64Disabled));

                if (File.Exists(root))
                {
                    Log.Debug("File is exist.");
                    return VerifyResult.CURRENT_VERSION_INSTALLED;
                }
            }

            Log.Debug("File is not exist.");
            return VerifyResult.NOT_INSTALLED;
        }

        public override VerifyResult GetResult(VerifyValue vf, ref string currentVersion)
        {
            try
            {
                VerifyResult retVal = TestVerifyValue(vf);
                // currentVersion receives the configured vf.Attribute, not a value read from the
                // file, and it is set whatever the result.
                currentVersion = vf.Attribute;
                if (retVal == VerifyResult.NOT_INSTALLED)
                {
                    // The second pass runs only after a miss. It disables redirection so that a
                    // 64-bit location can be seen from a 32-bit process, then turns redirection
                    // back on.
                    Wow64Interop.EnableWow64FSRedirection(false);
                    retVal = TestVerifyValue(vf, true);
                    Wow64Interop.EnableWow64FSRedirection(true);
                }
                return retVal;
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
