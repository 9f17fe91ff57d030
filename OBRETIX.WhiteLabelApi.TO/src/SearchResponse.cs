/*
 * Models a search reply as a list of content entries deserialized by Newtonsoft.Json. Each entry
 * carries event identity, sport, country and race-market fields, plus top markets typed with the
 * MarketCatalogue class from the BetfairAPI.TO namespace.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using OBRETIX.BetfairAPI.TO;

namespace OBRETIX.WhiteLabelApi.TO
{
    public class SearchResponse
    {
        [JsonProperty("content")]
        public List<SearchContent> Content { get; set; }

        public SearchResponse() { }
    }

    public class SearchContent
    {
        [JsonProperty("id")]
        public string EventId { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("eventTypeId")]
        public string EventTypeId { get; set; }
        [JsonProperty("sportName")]
        public string SportName { get; set; }
        [JsonProperty("countryCode")]
        public string CountryCode { get; set; }
        [JsonProperty("raceMarketId")]
        public string RaceMarketId { get; set; }
        [JsonProperty("topMarkets")]
        public List<MarketCatalogue> TopMarkets { get; set; }

        /// <summary>
        /// EventId must be set before reading, since Contains is called on it; for example, "1.23"
        /// counts as a race and "123" does not.
        /// </summary>
        public bool IsRace { get => EventId.Contains("."); }

        public SearchContent() { }
    }
}
