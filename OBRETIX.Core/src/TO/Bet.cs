using System;
using System.ComponentModel;
using OBRETIX.BetfairAPI.TO;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// A bet of the session: matched, unmatched, in processing, or a stop-loss or scheduled bet
    /// held locally until it is sent.
    /// </summary>
    public class Bet : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string id;
        private double odd;
        private double stake;
        private PersistenceType persistenceType;
        private string placedDateText;
        private bool isCancel;
        private bool isMatched;
        private string marketId;
        private long selectionId;
        private string selectionName;
        private Side side;
        private double handicap;
        private DateTime placedDate;
        private bool isLine;

        /// <summary>
        /// The second argument (empty at every caller) is not kept.
        /// </summary>
        public Bet(string id, string customerRef, string marketId, long selectionId, string selectionName, Side side, double odd, double stake, PersistenceType persistenceType, double handicap, DateTime placedDate, bool isLine)
        {
            this.id = id;
            this.marketId = marketId;
            this.selectionId = selectionId;
            this.selectionName = selectionName;
            this.side = side;
            this.odd = odd;
            this.stake = stake;
            this.persistenceType = persistenceType;
            this.handicap = handicap;
            this.placedDate = placedDate;
            this.isLine = isLine;
            this.placedDateText = string.Empty;
        }

        public string MarketId
        {
            get { return this.marketId; }
        }

        public long SelectionId
        {
            get { return this.selectionId; }
        }

        public string SelectionName
        {
            get { return this.selectionName; }
        }

        public Side Side
        {
            get { return this.side; }
        }

        public double Handicap
        {
            get { return this.handicap; }
        }

        public DateTime PlacedDate
        {
            get { return this.placedDate; }
        }

        public bool IsLine
        {
            get { return this.isLine; }
        }

        public string Id
        {
            get { return this.id; }
            set
            {
                if (this.id != value)
                {
                    this.id = value;
                    OnPropertyChanged("Id");
                }
            }
        }
        public double Odd
        {
            get { return this.odd; }
            set
            {
                if (this.odd != value)
                {
                    this.odd = value;
                    OnPropertyChanged("Odd");
                }
            }
        }

        public double Stake
        {
            get { return this.stake; }
            set
            {
                if (this.stake != value)
                {
                    this.stake = value;
                    OnPropertyChanged("Stake");
                }
            }
        }

        public PersistenceType PersistenceType
        {
            get { return this.persistenceType; }
            set
            {
                if (this.persistenceType != value)
                {
                    this.persistenceType = value;
                    OnPropertyChanged("PersistenceType");
                }
            }
        }

        public string PlacedDateText
        {
            get { return this.placedDateText; }
            set
            {
                if (this.placedDateText != value)
                {
                    this.placedDateText = value;
                    OnPropertyChanged("PlacedDateText");
                }
            }
        }

        public bool IsCancel
        {
            get { return this.isCancel; }
            set
            {
                if (this.isCancel != value)
                {
                    this.isCancel = value;
                    OnPropertyChanged("IsCancel");
                }
            }
        }

        public bool IsMatched
        {
            get { return this.isMatched; }
            set
            {
                if (this.isMatched != value)
                {
                    this.isMatched = value;
                    OnPropertyChanged("IsMatched");
                }
            }
        }
        public bool IsHedge { get; set; }

        /// <summary>
        /// Placed by a cash-out; its bet-delay marker covers both sides of the ladder rung.
        /// </summary>
        public bool IsHedgeBet { get; set; }

        /// <summary>
        /// Ladder price of a tick-offset (take-profit) marker; 0 when none.
        /// </summary>
        public double TPOdd { get; set; }

        /// <summary>
        /// Ladder price where a stop-loss marker is shown; 0 when none.
        /// </summary>
        public double SLOdd { get; set; }

        /// <summary>
        /// The bet this stop-loss bet guards; cleared when the stop fires and the bet is sent.
        /// </summary>
        public Bet StopLoss { get; set; }

        /// <summary>
        /// A trailing stop follows the price TrailingTicks away; with TrailingHedge its stake is
        /// scaled by TrailingOdd over the price it fires at.
        /// </summary>
        public bool Trailing { get; set; }
        public int TrailingTicks { get; set; }
        public bool TrailingHedge { get; set; }
        public double TrailingOdd { get; set; }
    }
}
