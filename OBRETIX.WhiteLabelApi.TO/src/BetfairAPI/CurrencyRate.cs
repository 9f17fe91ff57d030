/*
 * Holds one currency code and its rate, as read from JSON by Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace OBRETIX.BetfairAPI.TO
{
    public class CurrencyRate
    {
        [JsonProperty("currencyCode")]
        public string CurrencyCode { get; set; }
        [JsonProperty("rate")]
        public double Rate { get; set; }

        public CurrencyRate() { }
    }
}
