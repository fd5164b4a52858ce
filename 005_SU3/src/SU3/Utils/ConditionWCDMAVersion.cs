/*
 * Checks a WCDMA model's firmware version. If the WCDMAVerifier wrapper finds the model named by
 * ModelName, its version is read and compared with the WCDMAVersion parameter under the relation
 * operator. A missing model yields not available.
 */
using System;
using SU3.Information;
using Wrapper;
using Serilog;

namespace SU3.Utils
{
    /// <summary>
    /// WCDMA version check.  
    /// </summary>
    internal class ConditionWCDMAVersion : Condition
    {
        /// <summary>
        /// Constructor  
        /// </summary>
        public ConditionWCDMAVersion() { }

        /// <summary>
        /// Holds the version read by the last GetResult call that found the model. It stays empty
        /// until then and keeps its old value when a later call finds no model.
        /// </summary>
        private string systemVersion = string.Empty;

        /// <summary>
        /// Get Condition Result
        /// </summary>
        /// <param name="pi">pi</param>
        /// <returns>ConditionResult</returns>
        public override ConditionResult GetResult(ProcInfo pi)
        {
            const string CLASSNAME = "ConditionWCDMAVersion";
            const string METHODNAME = "GetResult";

            Log.Verbose($"Enter {CLASSNAME}::{METHODNAME}");

            var modelName = GetParamValueString(pi, SU3CondParamName.ModelName);
            var paramVersion = GetParamValueString(pi, SU3CondParamName.WCDMAVersion);
            var operdata = GetOPRelationValue(pi);
            var result = ConditionResult.CONDITION_NOT_AVAILABLE;

            var wrapper = new WCDMAVerifier();
            if (wrapper.Exist(modelName))
            {
                Log.Information($"WCDMA model [{modelName}] is exist");

                systemVersion = wrapper.GetVersion(modelName);

                Log.Information($"WCDMA. System F/W version : {systemVersion}, Param model : {paramVersion}");
                // Both sides are upper-cased, so letter case in either version string does not
                // affect the comparison.
                var compResult = SU3Comparer.CompareStringVersion(systemVersion.ToUpper(), paramVersion.ToUpper());
                if (CheckOpValue(operdata, compResult))
                {
                    result = ConditionResult.CONDITION_AVAILABLE;
                }
            }
            else
            {
                Log.Information($"WCDMA model [{modelName}] is not exist");
                Log.Information(wrapper.GetLastError());
            }

            Log.Verbose($"Leave {CLASSNAME}::{METHODNAME}");

            return result;
        }
    }
}
