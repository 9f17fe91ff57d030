/*
 * Collects translated names from JSON keys made of a prefix, a pipe and a language code. It
 * exposes one English value and one Brazilian Portuguese value, each chosen by fixed precedence.
 * Newtonsoft.Json fills each prefixed property, while En and Pt are read-only and recomputed on
 * every read.
 */
using Newtonsoft.Json;

namespace OBRETIX.WhiteLabelApi.TO
{
    public class Translations
    {
        /// <summary>
        /// Returns the first non-null English value, checking global first and then each prefix in
        /// the order written, and null if none is set; for example, with only BritelixEn and
        /// IxviroEn set, BritelixEn wins.
        /// </summary>
        public string En { get => GlobalEn ?? ZennoliaEn ?? BelrerelEn ?? GarlaviaEn ?? AlratiaEn ?? BritelixEn ?? SyrerexEn ?? NorrivikEn ?? IxviroEn ?? ZenrinoEn ?? GarvirioEn; }
        /// <summary>
        /// Applies the same precedence to the pt_br keys, independently of En, so En and Pt may
        /// come from different prefixes.
        /// </summary>
        public string Pt { get => GlobalPt ?? ZennoliaPt ?? BelrerelPt ?? GarlaviaPt ?? AlratiaPt ?? BritelixPt ?? SyrerexPt ?? NorrivikPt ?? IxviroPt ?? ZenrinoPt ?? GarvirioPt; }

        [JsonProperty("global|en")]
        public string GlobalEn { get; set; }
        [JsonProperty("global|pt_br")]
        public string GlobalPt { get; set; }
        [JsonProperty("zennolia|en")]
        public string ZennoliaEn { get; set; }
        [JsonProperty("zennolia|pt_br")]
        public string ZennoliaPt { get; set; }
        [JsonProperty("belrerel|en")]
        public string BelrerelEn { get; set; }
        [JsonProperty("belrerel|pt_br")]
        public string BelrerelPt { get; set; }
        [JsonProperty("garlavia|en")]
        public string GarlaviaEn { get; set; }
        [JsonProperty("garlavia|pt_br")]
        public string GarlaviaPt { get; set; }
        [JsonProperty("alratia|en")]
        public string AlratiaEn { get; set; }
        [JsonProperty("alratia|pt_br")]
        public string AlratiaPt { get; set; }
        [JsonProperty("britelix|en")]
        public string BritelixEn { get; set; }
        [JsonProperty("britelix|pt_br")]
        public string BritelixPt { get; set; }
        [JsonProperty("syrerex|en")]
        public string SyrerexEn { get; set; }
        [JsonProperty("syrerex|pt_br")]
        public string SyrerexPt { get; set; }
        [JsonProperty("norrivik|en")]
        public string NorrivikEn { get; set; }
        [JsonProperty("norrivik|pt_br")]
        public string NorrivikPt { get; set; }
        [JsonProperty("ixviro|en")]
        public string IxviroEn { get; set; }
        [JsonProperty("ixviro|pt_br")]
        public string IxviroPt { get; set; }
        [JsonProperty("zenrino|en")]
        public string ZenrinoEn { get; set; }
        [JsonProperty("zenrino|pt_br")]
        public string ZenrinoPt { get; set; }
        [JsonProperty("garvirio|en")]
        public string GarvirioEn { get; set; }
        [JsonProperty("garvirio|pt_br")]
        public string GarvirioPt { get; set; }

        public Translations() { }
    }
}
