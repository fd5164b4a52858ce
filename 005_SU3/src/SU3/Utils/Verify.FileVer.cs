/*
 * Checks a file's version. It finds the file named by vf.Root, reads its version resource and
 * ranks it against the required version in vf.Attribute. GetResult uses the 32-bit view when the
 * file exists there and otherwise the 64-bit view, turning WOW64 redirection off only around that
 * second check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Serilog;
using SU3.Information;
using SU3.Error;
using EngineLib.Utils;

namespace SU3.Utils
{
    internal class VerifyFileVer : Verify
    {
        public VerifyFileVer() : base()
        {
        }

        /// <summary>
        /// The root may be in RecVolFileInfo form, whose Version is used when the file exists.
        /// Otherwise the path is adjusted for the view, expanded and read with FileVersionInfo. A
        /// missing file returns NOT_INSTALLED and leaves currentVersion unchanged.
        /// </summary>
        private VerifyResult TestVerifyValue(VerifyValue vf, ref string currentVersion, bool wow64Disabled = false)
        {
            string root = vf.Root;
            string tempVersion = vf.Attribute;
            FileVersionInfo targetVersion = null;

            Log.Debug($"VerifyFileVer(FileVersion : {vf.ToString()}, Parameter: {tempVersion}");

            if (RecVolFileInfo.IsRecVolInfoString(root))
            {
                RecVolFileInfo recInfo = new RecVolFileInfo(root);
                if (recInfo.Exist)
                {
                    targetVersion = recInfo.Version;
                }
                else
                {
                    return VerifyResult.NOT_INSTALLED;
                }
            }
            else
            {
                root = Environment.ExpandEnvironmentVariables(SU3CondEnvUtil.GetPathEnvVarbyArch(root, wow64Disabled));

                if (File.Exists(root))
                {
                    targetVersion = FileVersionInfo.GetVersionInfo(root);
                }
                else
                {
                    return VerifyResult.NOT_INSTALLED;
                }
            }

            // currentVersion receives the FileVersion text exactly as stored in the file's version
            // resource.
            currentVersion = targetVersion.FileVersion;

            // The arguments are (installed, required). A positive result maps to
            // UPPER_VERSION_INSTALLED and a negative one to LOWER_VERSION_INSTALLED, the reverse
            // order of VerifyDrvVer and VerifyRegVer.
            int compareResult = SU3Comparer.CompareFileVersion(targetVersion, tempVersion);
            if (compareResult > 0)
            {
                Log.Debug("File version is greater than parameter.");
                return VerifyResult.UPPER_VERSION_INSTALLED;
            }
            else if (compareResult < 0)
            {
                Log.Debug("Parameter version is greater than file version.");
                return VerifyResult.LOWER_VERSION_INSTALLED;
            }
            else
            {
                Log.Debug("Parameter version and the file version is same.");
                return VerifyResult.CURRENT_VERSION_INSTALLED;
            }
        }

        public override VerifyResult GetResult(VerifyValue vf, ref string currentVersion)
        {
            try
            {
                // Both views are probed first. When the file is in neither, the result stays
                // NOT_INSTALLED without calling TestVerifyValue; when it is in both, the 32-bit
                // view wins.
                bool isx86arc = SU3CondEnvUtil.IsExistFile(vf.Root, false);
                bool isx64arc = SU3CondEnvUtil.IsExistFile(vf.Root, true);

                VerifyResult retVal = VerifyResult.NOT_INSTALLED;

                if (isx86arc) //x86
                {
                    retVal = TestVerifyValue(vf, ref currentVersion);
                }
                else if (isx64arc) //x64
                {
                    // Redirection is turned off only for the 64-bit check, and turned on again
                    // also when TestVerifyValue throws.
                    Wow64Interop.EnableWow64FSRedirection(false);
                    try
                    {
                        retVal = TestVerifyValue(vf, ref currentVersion, true);
                    }
                    finally
                    {
                        Wow64Interop.EnableWow64FSRedirection(true);
                    }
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
