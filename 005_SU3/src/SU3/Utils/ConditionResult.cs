namespace SU3.Utils
{
    public enum ConditionResult
    {
        CONDITION_NONE,
        CONDITION_AVAILABLE,
        CONDITION_NOT_AVAILABLE,
        CONDITION_ALREADY_DONE
    }
}
