/*
 * Maps a soccer match information message from JSON. Info carries the same type, flush and match
 * id envelope as Event, but its data is a single InfoData object rather than a keyed dictionary.
 * InfoData groups venue, officials, attendance and both coaches, each as an InfoItem.
 */
using Newtonsoft.Json;
using System;

namespace OBRETIX.Core.TO.Soccer
{
    public class Info
    {
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "flush")]
        public bool Flush { get; set; }

        [JsonProperty(PropertyName = "match_id")]
        public string MatchId { get; set; }

        /// <summary>
        /// A key absent from the incoming data leaves the matching InfoData property null, so
        /// readers should check each item.
        /// </summary>
        [JsonProperty(PropertyName = "data")]
        public InfoData Data { get; set; }
    }

    public class InfoData
    {
        [JsonProperty(PropertyName = "venue")]
        public InfoItem Venue { get; set; }

        [JsonProperty(PropertyName = "referee")]
        public InfoItem Referee { get; set; }

        [JsonProperty(PropertyName = "assistant_referee")]
        public InfoItem AssistantReferee { get; set; }

        [JsonProperty(PropertyName = "fourth_official")]
        public InfoItem FourthOfficial { get; set; }

        [JsonProperty(PropertyName = "attendance")]
        public InfoItem Attendance { get; set; }

        [JsonProperty(PropertyName = "coach_team_a")]
        public InfoItem CoachTeamA { get; set; }

        [JsonProperty(PropertyName = "coach_team_b")]
        public InfoItem CoachTeamB { get; set; }
    }
}
