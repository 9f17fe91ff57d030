namespace OBRETIX.Core.TO
{
    /// <summary>
    /// A sport in the menu and filters, or a market in a sub-market list (then MarketType and
    /// EventTypeId are set).
    /// </summary>
    public class EventType
    {
        private string id;
        private string name;

        public EventType(string id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public string Id
        {
            get { return this.id; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public string MarketType { get; set; }

        public string EventTypeId { get; set; }

        public string EventTypeIcon
        {
            get { return string.Format("Resources/sport_{0}.png", this.id); }
        }

        public string EventTypeIconWhite
        {
            get { return string.Format("Resources/sport_{0}_white.png", this.id); }
        }

        /// <summary>
        /// Sort key: the numeric id; ids that are not numbers (e.g. "tc-7") sort last.
        /// </summary>
        public int IntId
        {
            get
            {
                int value;
                return int.TryParse(this.id, out value) ? value : int.MaxValue;
            }
        }
    }
}
