/*
 * Runs an install check with nothing to inspect on the machine: the item counts as installed when
 * this machine's history already records its Guid.
 */
using System;
using System.Reflection;
using Serilog;
using SU3.Information;
using SU3.Error;
using SU3.Data;

namespace SU3.Utils
{
    internal class VerifyNoVerify : Verify
    {
        public VerifyNoVerify() : base()
        {
        }

        public override VerifyResult GetResult(VerifyValue vf, ref string currentVersion)
        {
            try
            {
                var historyList = DataSourceManager.Instance.GetHistoryList(SystemInformation.Instance.SerialNumber);

                currentVersion = vf.Attribute;

                // Guid.ToString gives the lower-case hyphenated form and the match is exact, so
                // vf.Root must be in that form, the one VerifyHandler writes into VerifyRoot. A
                // null history list throws and ends as NOT_SUPPORTED.
                if (!historyList.Exists(i => i.Guid.ToString() == vf.Root))
                {
                    return VerifyResult.NOT_INSTALLED;
                }
                else
                {
                    return VerifyResult.CURRENT_VERSION_INSTALLED;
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
