/*
 * Carries six identifier and title string pairs, numbered 0 through 5, as plain settable
 * properties with no logic or validation.
 */
namespace OBRETIX.Core.TO
{
    public class MarketNode
    {
        /// <summary>
        /// Every property stays null until a caller assigns it.
        /// </summary>
        public string Id0 { get; set; }
        public string Title0 { get; set; }

        public string Id1 { get; set; }
        public string Title1 { get; set; }

        public string Id2 { get; set; }
        public string Title2 { get; set; }

        public string Id3 { get; set; }
        public string Title3 { get; set; }

        public string Id4 { get; set; }
        public string Title4 { get; set; }

        public string Id5 { get; set; }
        public string Title5 { get; set; }

    }
}
