/*
 * Reports CONDITION_AVAILABLE when the WCDMAVerifier wrapper finds the model named by the
 * ModelName parameter, and not available otherwise. No operator parameter is read here.
 */
using SU3.Information;
using Wrapper;
using Serilog;

namespace SU3.Utils
{
    /// <summary>
    /// WCDMA driver exist check.  
    /// </summary>
    internal class ConditionWCDMAExist : Condition
    {
        /// <summary>
        /// Constructor  
        /// </summary>
        public ConditionWCDMAExist() { }

        /// <summary>
        /// Get Condition Result
        /// </summary>
        /// <param name="pi">pi</param>
        /// <returns>ConditionResult</returns>
        public override ConditionResult GetResult(ProcInfo pi)
        {
            const string CLASSNAME = "ConditionWCDMAExist";
            const string METHODNAME = "GetResult";

            Log.Verbose($"Enter {CLASSNAME}::{METHODNAME}");
            var modelName = GetParamValueString(pi, SU3CondParamName.ModelName);
            var exist = false;

            var wrapper = new WCDMAVerifier();
            if (wrapper.Exist(modelName))
            {
                Log.Information($"WCDMA model [{modelName}] is exist");
                exist = true;
            }
            else
            {
                Log.Information($"WCDMA model [{modelName}] is not exist");
                // The wrapper's last error is logged only on a miss, to record why the model was
                // not found.
                Log.Information(wrapper.GetLastError());
            }

            // The exit trace is written before the result is chosen, so both outcomes leave the
            // same log trail.
            Log.Verbose($"Leave {CLASSNAME}::{METHODNAME}");

            if (exist == false)
                return ConditionResult.CONDITION_NOT_AVAILABLE;

            return ConditionResult.CONDITION_AVAILABLE;
        }
    }
}
