/*
 * Bet size limits that Client.GetBetMaxMin fetches from api/betlimits; missing fields stay 0.
 */
using Newtonsoft.Json;

namespace OBRETIX.WhiteLabelApi.TO
{
    public class MaxMinBetResponse
    {
        [JsonProperty("minBetSize")]
        public double MinBetSize { get; set; }
        [JsonProperty("maxBetSize")]
        public double MaxBetSize { get; set; }

        public MaxMinBetResponse() { }
    }
}
