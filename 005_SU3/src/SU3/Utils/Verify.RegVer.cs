/*
 * Checks a registry version. It reads a named value under the key in vf.Root and ranks it against
 * the required version in vf.Attribute. GetResult picks the registry view, preferring the 64-bit
 * one, and TestResult opens the key in that view, turns the value into version text and compares.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32;
using Serilog;
using System.Reflection;
using SU3.Information;
using EngineLib.Utils;

namespace SU3.Utils
{
    internal class VerifyRegVer : Verify
    {
        public VerifyRegVer() : base()
        {
        }

        /// <summary>
        /// Returns NOT_INSTALLED when the key or the value is missing, leaving currentVersion
        /// unchanged. Otherwise it sets currentVersion to the text read, or to 0 when the value
        /// could not be read.
        /// </summary>
        private VerifyResult TestResult(string root, string param, string verStr, ref string currentVersion, bool disableWow64)
        {
            Microsoft.Win32.RegistryKey rootKey;
            RegistryValueKind valueKind = RegistryValueKind.Unknown;
            string subKeyPath;
            string osVer;

            rootKey = SU3CondEnvUtil.GetRootRegistryKey(root, out subKeyPath, disableWow64);

            if (SU3CondEnvUtil.IsExistRegKey(root,disableWow64) == false)
            {
                Log.Debug($"Not exist RegKey: {root}");
                return VerifyResult.NOT_INSTALLED;
            }
            // 해당 레지스트리 밸류 존재여부 체크
            rootKey = rootKey.OpenSubKey(subKeyPath);
            if (rootKey.GetValue(param) == null)
            {
                rootKey.Close();
                return VerifyResult.NOT_INSTALLED;
            }

            valueKind = rootKey.GetValueKind(param);

            try
            {
                // Only String and DWord values are read, and a DWord becomes its decimal text. Any
                // other kind, including expandable strings and QWords, is treated as 0.
                switch (valueKind)
                {
                    case RegistryValueKind.String: 
                        osVer = SU3CondEnvUtil.GetRegValueString(rootKey, param);
                        break;
                    case RegistryValueKind.DWord:
                        osVer = string.Format("{0}", SU3CondEnvUtil.GetRegValueDword(rootKey, param));
                        break;
                    default: //unknown
                        osVer = "0";
                        break;
                }
            }
            catch (Exception ex)
            {
                // A read failure sets null, which the empty check below turns into 0.
                Log.Debug(ex.Message + "\n" + ex.StackTrace);
                osVer = null;
            }

            if (rootKey != null) { rootKey.Close(); }
            if (string.IsNullOrEmpty(osVer))
            {
                Log.Debug($"Registry open error: {root}");
                osVer = "0";
            }
            currentVersion = osVer;

            // The arguments are (required, installed). A positive result maps to
            // LOWER_VERSION_INSTALLED and a negative one to UPPER_VERSION_INSTALLED; a value that
            // was unreadable compares as 0.
            int compareResult = SU3Comparer.CompareStringVersion(verStr, osVer);
            if (compareResult > 0)
            {
                return VerifyResult.LOWER_VERSION_INSTALLED;
            }
            else if (compareResult < 0)
            {
                return VerifyResult.UPPER_VERSION_INSTALLED;
            }
            return VerifyResult.CURRENT_VERSION_INSTALLED;
        }

        public override VerifyResult GetResult(VerifyValue vf, ref string currentVersion)
        {
            try
            {
                string root = vf.Root;
                // Param1 names the registry value, and Attribute holds the required version.
                string param = vf.Param1;
                string version = vf.Attribute;
                VerifyResult result;

                bool isx86arc = SU3CondEnvUtil.IsExistRegKey(root, false); //x86
                bool isx64arc = SU3CondEnvUtil.IsExistRegKey(root, true); //x64
                string systemsVersion = string.Empty;

                // The 64-bit view is used whenever it has the key, whether or not the 32-bit view
                // does. The 32-bit view is used only when it alone has the key, and when neither
                // has it the result is NOT_INSTALLED without reading anything.
                if ((isx86arc && isx64arc) || isx64arc) //Both
                {
                    result = TestResult(root, param, version, ref currentVersion, true);
                    systemsVersion = currentVersion;
                }
                else if (isx86arc) //System is x64, but installer is x86
                {
                    result = TestResult(root, param, version, ref currentVersion, false);
                    systemsVersion = currentVersion;
                }
                else
                {
                    result = VerifyResult.NOT_INSTALLED;
                }

                Log.Debug($"VerifyRegVer(Root: {root}, ValueName: {param}, Version: {version}, SystemVersion : {systemsVersion}, Result : {result.ToString()}");
                return result;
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
