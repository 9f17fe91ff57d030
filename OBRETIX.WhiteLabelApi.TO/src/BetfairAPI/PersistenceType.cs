/*
 * Persistence choices for a bet, serialized as their names in JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace OBRETIX.BetfairAPI.TO
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PersistenceType
    {
        LAPSE,
        PERSIST,
        MARKET_ON_CLOSE
    }
}
