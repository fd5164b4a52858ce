/*
 * Checks the machine's MICOM version, read from SU3CondEnvUtil, against the MICOMVersion
 * parameter. SU3Comparer compares the two version strings, and CheckOpValue tests that comparison
 * result against the relation operator.
 */
using SU3.Information;
using Serilog;

namespace SU3.Utils
{
    /// <summary>
    /// Micom version check.
    /// </summary>
    internal class ConditionMicomVersion : Condition
    {
        /// <summary>
        /// Constructor  
        /// </summary>
        public ConditionMicomVersion() { }

        /// <summary>
        /// Get Condition Result
        /// </summary>
        /// <param name="pi">pi</param>
        /// <returns>ConditionResult</returns>
        public override ConditionResult GetResult(ProcInfo pi)
        {
            var systemVersion = SU3CondEnvUtil.GetMICOMVersion();
            var paramVersion = GetParamValueString(pi, SU3CondParamName.MICOMVersion);
            var operdata = GetOPRelationValue(pi);

            // Stays not available unless the operator accepts the comparison result.
            var result = ConditionResult.CONDITION_NOT_AVAILABLE;
            var compResult = SU3Comparer.CompareStringVersion(systemVersion, paramVersion);
            if (CheckOpValue(operdata, compResult))
            {
                result = ConditionResult.CONDITION_AVAILABLE;
            }

            return result;
        }
    }
}
