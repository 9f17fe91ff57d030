/*
 * Maps one bet record from JSON into settable properties, with Side and PersistenceType read as
 * the shared enum types. A selectionKey from the server is kept as sent. Otherwise the key is
 * built on each read from SelectionId and Handicap, so it is never null.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using OBRETIX.BetfairAPI.TO;

namespace OBRETIX.WhiteLabelApi.TO
{
    /// <summary>
    /// One bet as the server holds it: Status is PLACED, MATCHED, CANCELLED or LAPSED.
    /// </summary>
    public class BetChange
    {
        private string selectionKey;

        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("marketId")]
        public string MarketId { get; set; }
        [JsonProperty("selectionId")]
        public long SelectionId { get; set; }
        [JsonProperty("handicap")]
        public double Handicap { get; set; }
        /// <summary>
        /// "selectionId_handicap", e.g. "47972_0"; built from SelectionId and Handicap when the
        /// server sends none.
        /// </summary>
        [JsonProperty("selectionKey")]
        public string SelectionKey
        {
            // The invariant culture keeps the decimal dot on any locale: SelectionId 47972 with
            // Handicap -0.5 gives "47972_-0.5", and Handicap 0 gives "47972_0".
            get { return this.selectionKey ?? string.Format(CultureInfo.InvariantCulture, "{0}_{1}", this.SelectionId, this.Handicap); }
            set { this.selectionKey = value; }
        }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("side")]
        public Side Side { get; set; }
        [JsonProperty("persistenceType")]
        public PersistenceType PersistenceType { get; set; }
        [JsonProperty("placedDate")]
        public DateTime PlacedDate { get; set; }
        [JsonProperty("price")]
        public double Price { get; set; }
        /// <summary>
        /// Nullable, so an absent averagePrice stays null instead of reading as a price of 0.
        /// </summary>
        [JsonProperty("averagePrice")]
        public double? AveragePrice { get; set; }
        [JsonProperty("sizeMatched")]
        public double SizeMatched { get; set; }
        /// <summary>
        /// Nullable for the same reason: a missing sizeRemaining is kept distinct from a remaining
        /// stake of 0.
        /// </summary>
        [JsonProperty("sizeRemaining")]
        public double? SizeRemaining { get; set; }

        public BetChange() { }
    }
}
