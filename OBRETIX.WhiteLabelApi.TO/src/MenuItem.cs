using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace OBRETIX.WhiteLabelApi.TO
{
    /// <summary>
    /// One node of the sports menu: a sport, competition, event, race or market, given by Type.
    /// </summary>
    public class MenuItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("eventTypeId")]
        public string EventTypeId { get; set; }
        [JsonProperty("countryCode")]
        public string CountryCode { get; set; }
        [JsonProperty("startTime")]
        public DateTime StartTime { get; set; }
        [JsonProperty("translations")]
        public Translations Translations { get; set; }
        [JsonProperty("children")]
        public List<MenuItem> Children { get; set; }

        public MenuItem() { }
    }
}
