using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace OBRETIX.WhiteLabelApi.TO
{
    /// <summary>
    /// One meeting of a racing sport, with its events and their race markets.
    /// </summary>
    public class FulltRace
    {
        [JsonProperty("events")]
        public List<FulltRaceEvent> Events { get; set; }

        public FulltRace() { }
    }

    public class FulltRaceEvent
    {
        [JsonProperty("markets")]
        public List<FulltRaceMarket> Markets { get; set; }

        public FulltRaceEvent() { }
    }

    public class FulltRaceMarket
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("startTime")]
        public DateTime StartTime { get; set; }

        public FulltRaceMarket() { }
    }
}
