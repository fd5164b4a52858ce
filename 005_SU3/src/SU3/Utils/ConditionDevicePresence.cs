/*
 * Decides whether the hardware IDs in the HWID parameter are present on the machine, using
 * DriverInfoSetupAPI to look up each one. The list is split on semicolons and empty entries are
 * skipped. With operator Y, one found ID is enough for CONDITION_AVAILABLE. With N, every listed
 * ID must be absent.
 */
using System;
using SU3.Information;
using Serilog;

namespace SU3.Utils
{
    /// <summary>
    /// Detect device presence.
    /// </summary>
    internal class ConditionDevicePresence : Condition
    {
        /// <summary>
        /// Constructor  
        /// </summary>
        public ConditionDevicePresence() { }

        public override ConditionResult GetResult(ProcInfo pi)
        {
            var hwid = GetParamValueString(pi, SU3CondParamName.HWID);
            var operdata = GetOPExistValue(pi);
            ConditionResult result;
            var driverInfoSetupAPI = new DriverInfoSetupAPI();

            const string CLASSNAME = "ConditionDevicePresence";
            const string METHODNAME = "GetResult";

            Log.Verbose($"Enter {CLASSNAME}::{METHODNAME}");

            String[] arrayHWIDs = hwid.Split(';');
            // Under Y the flag starts false and is OR-ed. Under N it starts true and is AND-ed.
            // Example: for "A;B" with only A present, Y gives true and N gives false. An empty
            // list keeps the starting value, so Y yields not available and N yields available.
            bool bResult = !(operdata is SU3OPValue.Y);
            foreach (var id in arrayHWIDs)
            {
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                if (operdata is SU3OPValue.Y)
                {
                    // The lookup runs for every ID even after the flag is already true, because |=
                    // evaluates both sides.
                    bResult |= driverInfoSetupAPI.GetDeviceDriverInfo(id) != null;
                }
                else if (operdata is SU3OPValue.N)
                {
                    bResult &= driverInfoSetupAPI.GetDeviceDriverInfo(id) == null;
                }
            }

            switch (operdata)
            {
                case SU3OPValue.Y:
                    result = bResult ? ConditionResult.CONDITION_AVAILABLE : ConditionResult.CONDITION_NOT_AVAILABLE;
                    break;
                case SU3OPValue.N:
                    result = bResult ? ConditionResult.CONDITION_AVAILABLE : ConditionResult.CONDITION_NOT_AVAILABLE;
                    break;
                // Any operator other than Y or N skips all lookups in the loop and always ends
                // here as not available.
                default:
                    result = ConditionResult.CONDITION_NOT_AVAILABLE;
                    break;
            }

            Log.Debug("HWID: " + hwid + ", Result: " + result.ToString());

            Log.Verbose($"Leave {CLASSNAME}::{METHODNAME}");
            return result;
        }        
    }
}
