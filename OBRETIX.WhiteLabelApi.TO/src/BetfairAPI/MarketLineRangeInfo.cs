using Newtonsoft.Json;

namespace OBRETIX.BetfairAPI.TO
{
    /// <summary>
    /// The lines of a line market: from MinUnitValue to MaxUnitValue in steps of Interval.
    /// </summary>
    public class MarketLineRangeInfo
    {
        [JsonProperty("maxUnitValue")]
        public double MaxUnitValue { get; set; }
        [JsonProperty("minUnitValue")]
        public double MinUnitValue { get; set; }
        [JsonProperty("interval")]
        public double Interval { get; set; }

        public MarketLineRangeInfo() { }
    }
}
