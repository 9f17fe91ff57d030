using Newtonsoft.Json;

namespace OBRETIX.BetfairAPI.TO
{
    /// <summary>
    /// The sport of a catalogue market.
    /// </summary>
    public class CatalogueEventType
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }

        public CatalogueEventType() { }
    }
}
