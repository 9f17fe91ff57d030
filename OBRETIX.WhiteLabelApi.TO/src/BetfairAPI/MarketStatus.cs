/*
 * Market states, read and written as their names rather than numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace OBRETIX.BetfairAPI.TO
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MarketStatus
    {
        INACTIVE,
        ACTIVE,
        SUSPENDED,
        CLOSED
    }
}
