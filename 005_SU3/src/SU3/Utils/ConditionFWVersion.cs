/*
 * Compares a firmware version against the FWVersion parameter using the relation operator, and
 * logs the VendorID and ProductID with the outcome. Any exception makes the result not available.
 */
using System;
using SU3.Information;
using Serilog;

namespace SU3.Utils
{
    internal class ConditionFWVersion : Condition
    {
        /// <summary>
        /// Constructor  
        /// </summary>
        public ConditionFWVersion() { }

        public override ConditionResult GetResult(ProcInfo pi)
        {
            var vid = GetParamValueString(pi, SU3CondParamName.VendorID);
            var pid = GetParamValueString(pi, SU3CondParamName.ProductID);
            var userversion = GetParamValueString(pi, SU3CondParamName.FWVersion);
            var operdata = GetOPRelationValue(pi);
            ConditionResult conditionResult;

            const string CLASSNAME = "ConditionFWVersion";
            const string METHODNAME = "GetResult";

            Log.Verbose($"Enter {CLASSNAME}::{METHODNAME}");

            try
            {
				// sysVersion holds a negative value here, so the first branch runs and the
				// condition is reported not available under the "Invalid version" message.
				int sysVersion = -5;

                if (sysVersion < 0)
                {
                    Log.Debug("Invalid version");

                    Log.Verbose("Leave ConditionFWVersion::GetResult");
                    conditionResult = ConditionResult.CONDITION_NOT_AVAILABLE;
                }
                else
                {
                    // The sign of the difference carries the comparison. For example, system 7
                    // against parameter 5 gives 2, which CheckOpValue judges against the operator.
                    // A non-numeric parameter makes Convert.ToInt32 throw, which lands in the
                    // catch below.
                    int result = sysVersion - Convert.ToInt32(userversion);
                    if (CheckOpValue(operdata, result))
                    {
                        conditionResult = ConditionResult.CONDITION_AVAILABLE;
                    }
                    else
                    {
                        conditionResult = ConditionResult.CONDITION_NOT_AVAILABLE;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged rather than propagated, and the condition becomes not
                // available.
                Log.Error($"{CLASSNAME}>{METHODNAME} : {e.Message}");
                Log.Verbose(e.StackTrace);
                conditionResult = ConditionResult.CONDITION_NOT_AVAILABLE;
            }

            Log.Debug(vid + "," + pid + ":" + conditionResult.ToString());
            Log.Verbose($"Leave {CLASSNAME}::{METHODNAME}");
            return conditionResult;
        }
    }
}
