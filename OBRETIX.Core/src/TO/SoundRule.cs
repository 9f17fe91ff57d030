/*
 * Lists the events that can trigger a Sound alert, chosen for each Sound through its Rule.
 */
namespace OBRETIX.Core.TO
{
    public enum SoundRule
    {
        BET_MATCHED_PARCIAL,
        BET_MATCHED,
        MARKET_GOING_LIVE,
        HORSE_RACING_STATUS,
        CASH_OUT,
        BET_PLACED,
        BET_ERROR,
        MARKET_SUSPENDED,
        MARKET_LIVE
    }
}
