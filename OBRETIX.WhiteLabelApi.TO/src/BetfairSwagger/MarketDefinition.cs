using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace WT.BetfairSwagger.Model
{
    /// <summary>
    /// The state of a market as the price stream sends it; fields the message leaves out stay
    /// null.
    /// </summary>
    public class MarketDefinition
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum
        {
            INACTIVE,
            OPEN,
            SUSPENDED,
            CLOSED
        }

        [JsonProperty("status")]
        public StatusEnum? Status { get; set; }
        [JsonProperty("inPlay")]
        public bool? InPlay { get; set; }
        [JsonProperty("numberOfWinners")]
        public int? NumberOfWinners { get; set; }
        [JsonProperty("runners")]
        public List<RunnerDefinition> Runners { get; set; }

        public MarketDefinition() { }
    }
}
