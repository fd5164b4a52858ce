namespace SU3.Utils
{
    public enum ConditionResult
    {
        CONDITION_NONE,
        CONDITION_AVAILABLE,
        CONDITION_NOT_AVAILABLE,
        CONDITION_ALREADY_DONE,
        /// <summary>No condition decides; the verify result does.</summary>
        UNKNOWN,
        NewlyInstall
    }
}
