/*
 * Three market visibility choices: all markets, going live, in-play.
 */
namespace OBRETIX.Core.TO
{
    public enum MarketVisibility
    {
        ALL_MARKETS,
        GOING_LIVE,
        IN_PLAY
    }
}
