/*
 * Holds the detail of one market, as Newtonsoft.Json reads it from the catalogue's description
 * object, including the optional line range.
 */
using Newtonsoft.Json;
using System;

namespace OBRETIX.BetfairAPI.TO
{
    public class MarketDescription
    {
        [JsonProperty("marketType")]
        public string MarketType { get; set; }
        /// <summary>
        /// Converted to local time when it is read through Client.
        /// </summary>
        [JsonProperty("marketTime")]
        public DateTime MarketTime { get; set; }
        [JsonProperty("turnInPlayEnabled")]
        public bool IsTurnInPlayEnabled { get; set; }
        [JsonProperty("raceType")]
        public string RaceType { get; set; }
        /// <summary>
        /// Set only for line markets.
        /// </summary>
        [JsonProperty("lineRangeInfo")]
        public MarketLineRangeInfo LineRangeInfo { get; set; }

        public MarketDescription() { }
    }
}
