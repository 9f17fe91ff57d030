/*
 * A plain data object that Newtonsoft.Json fills from an event's JSON fields. The parameterless
 * constructor lets the serializer create it.
 */
using Newtonsoft.Json;

namespace OBRETIX.BetfairAPI.TO
{
    public class Event
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("venue")]
        public string Venue { get; set; }
        [JsonProperty("countryCode")]
        public string CountryCode { get; set; }
        /// <summary>
        /// Read from a JSON boolean; if the field is missing, it stays false.
        /// </summary>
        [JsonProperty("haveRadar")]
        public bool HaveRadar { get; set; }

        public Event() { }
    }
}
