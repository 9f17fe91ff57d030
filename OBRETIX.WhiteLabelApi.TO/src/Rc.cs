using Newtonsoft.Json;
using System.Collections.Generic;

namespace OBRETIX.WhiteLabelApi.TO
{
    /// <summary>
    /// The prices of one runner. Atb and Atl hold the whole book, each entry a [price, size] pair;
    /// a size of 0 means nothing is offered at that price.
    /// </summary>
    public class Rc
    {
        [JsonProperty("id")]
        public long Id { get; set; }
        /// <summary>
        /// Handicap; null for markets without handicaps.
        /// </summary>
        [JsonProperty("hc")]
        public double? Hc { get; set; }
        /// <summary>
        /// Available to back: [price, size] pairs.
        /// </summary>
        [JsonProperty("atb")]
        public List<List<double>> Atb { get; set; }
        /// <summary>
        /// Available to lay: [price, size] pairs.
        /// </summary>
        [JsonProperty("atl")]
        public List<List<double>> Atl { get; set; }

        public Rc() { }
    }
}
