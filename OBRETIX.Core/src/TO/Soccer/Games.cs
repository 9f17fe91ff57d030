/*
 * Holds match ids read from the JSON soccer key as a set, so duplicates collapse.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace OBRETIX.Core.TO.Soccer
{
    public class Games
    {
        [JsonProperty(PropertyName = "soccer")]
        public HashSet<string> MatchIds { get; set; }
    }
}
