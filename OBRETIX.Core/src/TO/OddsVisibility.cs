/*
 * Four odds visibility choices: both sides, back only, lay only, none.
 */
namespace OBRETIX.Core.TO
{
    public enum OddsVisibility
    {
        BACK_LAY,
        ONLY_BACK,
        ONLY_LAY,
        NONE
    }
}
