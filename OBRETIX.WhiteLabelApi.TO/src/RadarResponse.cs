/*
 * Maps the JSON key eventIdSportRadar onto one string property during Newtonsoft.Json
 * deserialization.
 */
using Newtonsoft.Json;

namespace OBRETIX.WhiteLabelApi.TO
{
    public class RadarResponse
    {
        [JsonProperty("eventIdSportRadar")]
        public string EventIdSportRadar { get; set; }

        public RadarResponse() { }
    }
}
