/*
 * Maps the JSON cashBalance field of a balance reply to a double.
 */
using Newtonsoft.Json;

namespace OBRETIX.WhiteLabelApi.TO
{
    public class BalanceResponse
    {
        [JsonProperty("cashBalance")]
        public double CashBalance { get; set; }

        public BalanceResponse() { }
    }
}
