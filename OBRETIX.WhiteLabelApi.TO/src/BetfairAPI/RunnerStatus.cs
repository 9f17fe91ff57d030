/*
 * Runner states, converted to and from their exact names in JSON, so the spelling must match the
 * server's.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace OBRETIX.BetfairAPI.TO
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum RunnerStatus
    {
        ACTIVE,
        WINNER,
        LOSER,
        PLACED,
        REMOVED_VACANT,
        REMOVED,
        HIDDEN
    }
}
