/*
 * Wraps the market catalogues that Client.GetMarkets returns for one event id.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using OBRETIX.BetfairAPI.TO;

namespace OBRETIX.WhiteLabelApi.TO
{
    public class MarketsResponse
    {
        [JsonProperty("marketCatalogues")]
        public List<MarketCatalogue> MarketCatalogues { get; set; }

        public MarketsResponse() { }
    }
}
