/*
 * Wraps the currentBets array of a reply as a list of BetChange; it stays null when the field is
 * missing.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace OBRETIX.WhiteLabelApi.TO
{
    public class BetChangeResponse
    {
        [JsonProperty("currentBets")]
        public List<BetChange> CurrentBets { get; set; }

        public BetChangeResponse() { }
    }
}
