/*
 * Gives a runner's status, id and handicap as the price stream sends them inside a
 * MarketDefinition. Every field is nullable, so a field that a message leaves out stays null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WT.BetfairSwagger.Model
{
    public class RunnerDefinition
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum
        {
            ACTIVE,
            WINNER,
            LOSER,
            PLACED,
            REMOVED_VACANT,
            REMOVED,
            HIDDEN
        }

        [JsonProperty("status")]
        public StatusEnum? Status { get; set; }
        [JsonProperty("id")]
        public long? Id { get; set; }
        [JsonProperty("hc")]
        public double? Hc { get; set; }

        public RunnerDefinition() { }
    }
}
