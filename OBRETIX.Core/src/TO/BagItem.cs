using OBRETIX.WhiteLabelApi.TO;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// A market change queued for the refresh-bag timer, with the full market it applies to.
    /// </summary>
    public class BagItem
    {
        public BagItem(Market market, MarketChange change)
        {
            this.Market = market;
            this.Change = change;
        }

        public Market Market { get; }

        public MarketChange Change { get; }
    }
}
