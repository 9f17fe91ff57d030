/*
 * Describes one market as the API sends it, with the event type, event, competition, description
 * and runners nested inside. Client returns it from GetMarket and GetCataloguesAsync and inside
 * MarketsResponse, each time deserialized with its local-time settings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace OBRETIX.BetfairAPI.TO
{
    public class MarketCatalogue
    {
        [JsonProperty("marketId")]
        public string MarketId { get; set; }
        [JsonProperty("marketName")]
        public string MarketName { get; set; }
        /// <summary>
        /// If the field is missing, this stays DateTime.MinValue.
        /// </summary>
        [JsonProperty("marketStartTime")]
        public DateTime MarketStartTime { get; set; }
        [JsonProperty("totalMatched")]
        public double TotalMatched { get; set; }
        /// <summary>
        /// Percentage charged on net winnings, e.g. 5.
        /// </summary>
        [JsonProperty("commission")]
        public double Commission { get; set; }
        [JsonProperty("eventType")]
        public CatalogueEventType EventType { get; set; }
        [JsonProperty("event")]
        public Event Event { get; set; }
        /// <summary>
        /// Null when the market belongs to no competition.
        /// </summary>
        [JsonProperty("competition")]
        public Competition Competition { get; set; }
        [JsonProperty("description")]
        public MarketDescription Description { get; set; }
        /// <summary>
        /// Stays null when the JSON has no runners field.
        /// </summary>
        [JsonProperty("runners")]
        public List<RunnerDescription> Runners { get; set; }

        public MarketCatalogue() { }
    }
}
