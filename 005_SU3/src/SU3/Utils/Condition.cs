using System.Collections.Generic;
using System.Linq;
using SU3.Information;

namespace SU3.Utils
{
    /// <summary>
    /// One kind of process condition (ProcType): reads its parameters and relation from a ProcInfo.
    /// </summary>
    public abstract class Condition
    {
        public abstract ConditionResult GetResult(ProcInfo pi);

        /// <summary>The named parameter, or an empty string when the item does not give it.</summary>
        protected string GetParamValueString(ProcInfo pi, SU3CondParamName name)
        {
            string value;
            if (pi.ParamList != null && pi.ParamList.TryGetValue(SU3Notation.ToStringParamName(name), out value) && value != null)
                return value;

            return string.Empty;
        }

        protected SU3OPValue GetOPRelationValue(ProcInfo pi)
        {
            return GetOPValue(pi, SU3OPType.OpRelation);
        }

        protected SU3OPValue GetOPExistValue(ProcInfo pi)
        {
            return GetOPValue(pi, SU3OPType.OpExist);
        }

        internal static SU3OPValue GetOPValue(ProcInfo pi, SU3OPType type)
        {
            string value;
            if (pi.ParamList != null && pi.ParamList.TryGetValue(SU3Notation.ToStringOPType(type), out value) && value != null)
                return SU3Notation.ParseOPValue(value);

            return SU3OPValue.NotDefined;
        }

        /// <summary>
        /// Whether the relation holds; compare is the sign of (this system's value - the item's).
        /// </summary>
        protected bool CheckOpValue(SU3OPValue op, int compare)
        {
            switch (op)
            {
                case SU3OPValue.LT: return compare < 0;
                case SU3OPValue.GT: return compare > 0;
                case SU3OPValue.LE: return compare <= 0;
                case SU3OPValue.GE: return compare >= 0;
                case SU3OPValue.EQ: return compare == 0;
                case SU3OPValue.NE: return compare != 0;
                default: return false;
            }
        }
    }

    /// <summary>
    /// Evaluates an item's process conditions and joins them with the BASE_OP they give (AND
    /// unless one says OR). Conditions of a kind this engine has no check for are left out; with
    /// none left the result is UNKNOWN, and the verify result decides.
    /// </summary>
    public class ConditionHandler
    {
        private static Condition Get(ProcType type)
        {
            switch (type)
            {
                case ProcType.FW_VERSION: return new ConditionFWVersion();
                case ProcType.DEVICE_PRESENCE: return new ConditionDevicePresence();
                case ProcType.WCDMA_EXIST: return new ConditionWCDMAExist();
                case ProcType.WCDMA_VERSION: return new ConditionWCDMAVersion();
                case ProcType.MICOM_VERSION: return new ConditionMicomVersion();
                case ProcType.UWA_VERSION: return new ConditionUWAVersion();
                default: return null;
            }
        }

        public ConditionResult GetResult(ItemInfo item)
        {
            var results = new List<ConditionResult>();
            bool or = false;

            foreach (ProcInfo pi in item.ProcCondition ?? new List<ProcInfo>())
            {
                if (Condition.GetOPValue(pi, SU3OPType.BaseOp) == SU3OPValue.OR)
                    or = true;

                Condition condition = Get(pi.Type);
                if (condition == null)
                    continue;

                pi.Available = condition.GetResult(pi);
                results.Add(pi.Available);
            }

            if (results.Count == 0)
                return ConditionResult.UNKNOWN;

            bool available = or
                ? results.Any(r => r == ConditionResult.CONDITION_AVAILABLE)
                : results.All(r => r == ConditionResult.CONDITION_AVAILABLE);

            return available ? ConditionResult.CONDITION_AVAILABLE : ConditionResult.CONDITION_NOT_AVAILABLE;
        }
    }
}
