/*
 * Holds one soccer event message read from JSON: its type, a flush flag, the match it belongs to
 * and a keyed set of event entries.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace OBRETIX.Core.TO.Soccer
{
    public class Event
    {
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "flush")]
        public bool Flush { get; set; }

        [JsonProperty(PropertyName = "match_id")]
        public string MatchId { get; set; }

        [JsonProperty(PropertyName = "data")]
        public Dictionary<string, EventData> Data { get; set; }
    }
}
