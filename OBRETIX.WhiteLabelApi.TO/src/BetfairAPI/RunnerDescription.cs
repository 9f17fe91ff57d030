using Newtonsoft.Json;
using System.Collections.Generic;

namespace OBRETIX.BetfairAPI.TO
{
    public class RunnerDescription
    {
        [JsonProperty("selectionId")]
        public long SelectionId { get; set; }
        [JsonProperty("runnerName")]
        public string RunnerName { get; set; }
        [JsonProperty("handicap")]
        public double Handicap { get; set; }
        [JsonProperty("sortPriority")]
        public int SortPriority { get; set; }
        /// <summary>
        /// Runner facts such as CLOTH_NUMBER and COLOURS_FILENAME; null when none are sent.
        /// </summary>
        [JsonProperty("metadata")]
        public Dictionary<string, string> Metadata { get; set; }

        public RunnerDescription() { }
    }
}
