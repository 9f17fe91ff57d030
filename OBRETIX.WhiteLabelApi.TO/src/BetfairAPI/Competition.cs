/*
 * Maps a competition's id and name from JSON, both as strings.
 */
using Newtonsoft.Json;

namespace OBRETIX.BetfairAPI.TO
{
    public class Competition
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }

        public Competition() { }
    }
}
