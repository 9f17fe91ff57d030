using Newtonsoft.Json;

namespace OBRETIX.Core.TO.SportsData
{
    /// <summary>
    /// The live score of an event, attached to its markets in play.
    /// </summary>
    public class Score
    {
        [JsonProperty("eventId")]
        public string EventId { get; set; }
    }
}
