using Newtonsoft.Json;

namespace OBRETIX.WhiteLabelApi.TO
{
    public class CancelRequest
    {
        [JsonProperty("selectionId")]
        public long SelectionId { get; set; }
        /// <summary>
        /// The handicap as text with two decimals and a dot, e.g. "0.00".
        /// </summary>
        [JsonProperty("handicap")]
        public string Handicap { get; set; }
        [JsonProperty("price")]
        public double Price { get; set; }
        [JsonProperty("offerId")]
        public long OfferId { get; set; }

        public CancelRequest() { }
    }
}
