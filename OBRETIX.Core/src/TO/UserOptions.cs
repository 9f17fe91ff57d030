/*
 * Carries the user's settings as plain settable properties for serialization and for handing to
 * Factory.
 */
using System.Collections.Generic;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// The user's stored settings that the hosting program hands to Factory.
    /// </summary>
    public class UserOptions
    {
        /// <summary>
        /// Starts the favourites, sounds and filter lists and the Options object empty rather than
        /// null, so callers can add to them at once.
        /// </summary>
        public UserOptions()
        {
            this.EventTypeFavorites = new List<string>();
            this.Sounds = new List<Sound>();
            this.Options = new Options();
            this.Filters = new List<Filter>();
        }

        public bool HasProfitLossPercentage { get; set; }
        public double PercentageStake { get; set; }
        public bool IsHighlightMarketsVisible { get; set; }
        public int CashOutBuffer { get; set; }
        public bool AllowSounds { get; set; }
        public bool ShowHedge { get; set; }
        public bool IsLiveScoresVisible { get; set; }
        public bool CashOutUnmatchedBets { get; set; }
        public List<string> EventTypeFavorites { get; set; }
        public List<Sound> Sounds { get; set; }
        public Options Options { get; set; }
        public double InnerPrice { get; set; }
        public double MidlePrice { get; set; }
        public double OuterPrice { get; set; }
        public List<Filter> Filters { get; set; }
        /// <summary>
        /// The constructor does not create this dictionary, so it stays null until assigned and
        /// readers must allow for that.
        /// </summary>
        public Dictionary<string, string> DeviceTokens { get; set; }
        public bool HasLoginSuccess { get; set; }
    }
}
