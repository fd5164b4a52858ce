/*
 * Tests the installed version of a UWA package, found by its package family name, against the
 * UWAVersion parameter under the relation operator. A package that is not installed is compared as
 * a null version, so the outcome for a missing install is left to SU3Comparer and the operator.
 * Any exception gives not available.
 */
using System;
using SU3.Information;
using System.Diagnostics;
using Serilog;

namespace SU3.Utils
{
    /// <summary>
    /// UWA version check.
    /// </summary>
    internal class ConditionUWAVersion : Condition
    {
        /// <summary>
        /// Constructor  
        /// </summary>
        public ConditionUWAVersion() { }

        /// <summary>
        /// Get Condition Result
        /// </summary>
        /// <param name="pi">pi</param>
        /// <returns>ConditionResult</returns>
        public override ConditionResult GetResult(ProcInfo pi)
        {
            var packagefamilyname = GetParamValueString(pi, SU3CondParamName.PackageFamilyName);
            var version = GetParamValueString(pi, SU3CondParamName.UWAVersion);
            var operdata = GetOPRelationValue(pi);

            try
            {
                var newver = string.Empty;
                var result = ConditionResult.CONDITION_NOT_AVAILABLE;

                // An empty or null answer from the lookup sends control to the null-version
                // comparison below. newver keeps that value for the log line.
                newver = SU3CondEnvUtil.GetUWAVersionByFamilyName(packagefamilyname);
                if (string.IsNullOrEmpty(newver))
                {
                    // null or empty means it doesn't installed
                    var compResult = SU3Comparer.CompareStringVersion(null, version);
                    if (CheckOpValue(operdata, compResult))
                    {
                        result = ConditionResult.CONDITION_AVAILABLE;
                    }
                }
                else
                {
                    var compResult = SU3Comparer.CompareStringVersion(newver, version);
                    if (CheckOpValue(operdata, compResult))
                    {
                        result = ConditionResult.CONDITION_AVAILABLE;
                    }
                }

                Log.Debug("ConditionUWAID(Root: " + packagefamilyname + ", Version: " + version + ", CurrentVersion : " + newver + ", Result : " + result.ToString());
                return result;
            }
            catch (Exception e)
            {
                // Only the stack trace is logged. Control then falls through to the not-available
                // return after the catch.
                Log.Verbose(e.StackTrace);
            }

            return ConditionResult.CONDITION_NOT_AVAILABLE;
        }
    }
}
