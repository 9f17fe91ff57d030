/*
 * Describes one bet to place, written by Json.NET under the field names shown. The price goes out
 * as a double, while the stake goes out as preformatted text.
 */
using Newtonsoft.Json;
using OBRETIX.BetfairAPI.TO;

namespace OBRETIX.WhiteLabelApi.TO
{
    public class BetRequest
    {
        [JsonProperty("selectionId")]
        public long SelectionId { get; set; }
        [JsonProperty("handicap")]
        public double Handicap { get; set; }
        [JsonProperty("side")]
        public Side Side { get; set; }
        /// <summary>
        /// This is a double, so a caller should pass a price already on the exchange ladder.
        /// </summary>
        [JsonProperty("price")]
        public double Price { get; set; }
        /// <summary>
        /// The stake as text with two decimals and a dot, e.g. "10.00".
        /// </summary>
        [JsonProperty("size")]
        public string Size { get; set; }
        [JsonProperty("persistenceType")]
        public PersistenceType PersistenceType { get; set; }
        [JsonProperty("betUuid")]
        public string BetUuid { get; set; }

        public BetRequest() { }
    }
}
