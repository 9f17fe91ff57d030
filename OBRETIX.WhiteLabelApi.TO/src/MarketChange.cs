using Newtonsoft.Json;
using System.Collections.Generic;
using WT.BetfairSwagger.Model;

namespace OBRETIX.WhiteLabelApi.TO
{
    /// <summary>
    /// One price push for a market. MarketDefinition is sent when the market's state changes, Rc
    /// when runner prices change; either may be null.
    /// </summary>
    public class MarketChange
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        /// <summary>
        /// Total matched on the market.
        /// </summary>
        [JsonProperty("tv")]
        public double? Tv { get; set; }
        [JsonProperty("marketDefinition")]
        public MarketDefinition MarketDefinition { get; set; }
        [JsonProperty("rc")]
        public List<Rc> Rc { get; set; }

        public MarketChange() { }
    }
}
