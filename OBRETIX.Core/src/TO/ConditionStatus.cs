/*
 * Alert condition state whose only value, NONE, is also default(ConditionStatus).
 */
namespace OBRETIX.Core.TO
{
    public enum ConditionStatus
    {
        NONE
    }
}
