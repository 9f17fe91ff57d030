/*
 * Result of CancelBetsAsync: the server's status text and any error text.
 */
using Newtonsoft.Json;

namespace OBRETIX.WhiteLabelApi.TO
{
    public class CancelResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }

        public CancelResponse() { }
    }
}
