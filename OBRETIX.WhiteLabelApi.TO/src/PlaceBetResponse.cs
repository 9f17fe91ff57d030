/*
 * Carries the reply to a bet placement; Newtonsoft.Json creates it through the empty constructor
 * and fills each property from its named JSON key.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace OBRETIX.WhiteLabelApi.TO
{
    public class PlaceBetResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }
        [JsonProperty("betDelay")]
        public int BetDelay { get; set; }
        [JsonProperty("offerIds")]
        public Dictionary<string, long> OfferIds { get; set; }

        public PlaceBetResponse() { }
    }
}
