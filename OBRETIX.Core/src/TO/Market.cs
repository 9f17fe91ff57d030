/*
 * Holds one market for display and trading. It has identifiers and names fixed at construction,
 * its selections, and three bet lists (matched, unmatched, in processing) that share one lock.
 * Most display values have setters that raise PropertyChanged only on a real change, while the
 * bookkeeping values are plain auto-properties without notification. Markets of event type "7"
 * also get an expected race time parsed from the name. Dispose empties the lists and drops every
 * PropertyChanged subscriber, including a cash-out panel's handler.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using OBRETIX.BetfairAPI.TO;
using OBRETIX.Core.TO.APIStatus;
using OBRETIX.Core.TO.SportsData;
using OBRETIX.WhiteLabelApi.TO;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// A full market: its selections, the user's matched, unmatched and in-processing bets, and
    /// the state the market loop and the price and bets streams keep for it. Bets are kept once
    /// per id; the add and remove methods may be called from any thread.
    /// </summary>
    public class Market : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Guards the bet lists in Add, Remove, the hedge check and Dispose. The selections are
        /// cleared under it only in Dispose; AddSelection does not take it, and neither do the
        /// property setters.
        /// </summary>
        private readonly object lockBets = new object();

        private string id;
        private string eventTypeId;
        private string eventTypeName;
        private string eventId;
        private string eventName;
        private string countryCode;
        private string venue;
        private string competitionId;
        private string competitionName;
        private string name;
        private string countryFlag;
        private string marketType;
        private DateTime openDate;
        private DateTime bfDate;
        private int horseLiveMax;
        /// <summary>
        /// These collections are created once and never replaced, so bindings stay attached.
        /// Dispose empties them rather than swapping in new ones.
        /// </summary>
        private ObservableCollection<Selection> selections;
        private ObservableCollection<Bet> bets;
        private ObservableCollection<Bet> unmatchedBets;
        private ObservableCollection<Bet> processingBets;
        private DateTime startDate;
        private double totalMatched;
        private string raceType;
        private int cashOutBuffer;
        private bool hasProfitLossPercentage;
        private bool isOpen;
        private MarketStatus state;
        private int numberWinners;
        private bool isGoingLive;
        private bool hasVideo;
        private bool isInPlay;
        private double backOverround;
        private double layOverround;
        private int horseBarProgress;
        private string horseBarText;
        private Score score;
        private int profitType;
        private double profit;
        private bool allowCashOut;
        private bool isBetDelay;
        private bool hasCashOut;
        private int betDelay;
        private int betDelayMax;
        private int betDelayValue;
        private string betDelayText;
        private TimeSpan starting;

        /// <summary>
        /// The bet options, the status holder and the stake percentage are accepted but not kept.
        /// </summary>
        public Market(string id, string eventTypeId, string eventTypeName, string eventId, string eventName, string countryCode, string venue, string competitionId, string competitionName, string name, DateTime startDate, bool isInPlay, double totalMatched, bool isOpen, string countryFlag, string marketType, Options options, BetfairStatus betfairStatus, bool hasProfitLossPercentage, double percentageStake)
        {
            this.id = id;
            this.eventTypeId = eventTypeId;
            this.eventTypeName = eventTypeName;
            this.eventId = eventId;
            this.eventName = eventName;
            this.countryCode = countryCode;
            this.venue = venue;
            this.competitionId = competitionId;
            this.competitionName = competitionName;
            this.name = name;
            this.startDate = startDate;
            // The scheduled start is kept here for good, since only StartDate has a setter.
            this.bfDate = startDate;
            // Local time of construction, not a time from the exchange.
            this.openDate = DateTime.Now;
            this.isInPlay = isInPlay;
            this.totalMatched = totalMatched;
            this.isOpen = isOpen;
            this.countryFlag = countryFlag;
            this.marketType = marketType;
            this.hasProfitLossPercentage = hasProfitLossPercentage;
            // INACTIVE until State is assigned; Status reads the same field.
            this.state = MarketStatus.INACTIVE;
            // Starts at one winner until NumberWinners is assigned.
            this.numberWinners = 1;
            this.selections = new ObservableCollection<Selection>();
            this.bets = new ObservableCollection<Bet>();
            this.unmatchedBets = new ObservableCollection<Bet>();
            this.processingBets = new ObservableCollection<Bet>();
            // A race time is computed only when the event type id is "7". Any other type, or a
            // name without a leading distance, gives 0.
            this.horseLiveMax = eventTypeId == "7" ? GetRaceMilliseconds(name) : 0;
        }

        /// <summary>
        /// Expected race time from the distance that starts a race market's name ("2m4f Hcap",
        /// "7f Mdn"), at 13 s a furlong; 0 when the name holds no distance.
        /// </summary>
        private static int GetRaceMilliseconds(string name)
        {
            // The pattern takes an optional miles count, then an optional furlongs count, each a
            // digit run with its letter, at the start after any spaces. \b then requires a word
            // boundary. A name without a distance, such as "Winner", still matches with both
            // groups empty. An empty or null name fails to match. Either way both counts come out
            // 0.
            Match match = Regex.Match(name ?? string.Empty, @"^\s*(?:(\d+)m)?\s*(?:(\d+)f)?\b");
            // A digit run too long for int makes int.Parse throw OverflowException out of the
            // constructor.
            int miles = match.Groups[1].Success ? int.Parse(match.Groups[1].Value) : 0;
            int furlongs = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 0;
            // A mile is 8 furlongs, so "2m4f" gives (2 * 8 + 4) * 13000 = 260000 ms, "7f Mdn"
            // gives 7 * 13000 = 91000 ms, and "1m Hcap" gives 104000 ms.
            return (miles * 8 + furlongs) * 13000;
        }

        public string Id
        {
            get { return this.id; }
        }

        public string EventTypeId
        {
            get { return this.eventTypeId; }
        }

        public string EventTypeName
        {
            get { return this.eventTypeName; }
        }

        public string EventId
        {
            get { return this.eventId; }
        }

        public string EventName
        {
            get { return this.eventName; }
        }

        public string Venue
        {
            get { return this.venue; }
        }

        public string CompetitionId
        {
            get { return this.competitionId; }
        }

        public string CompetitionName
        {
            get { return this.competitionName; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public string CountryFlag
        {
            get { return this.countryFlag; }
        }

        public string CountryCode
        {
            get { return this.countryCode; }
        }

        /// <summary>
        /// When this object was made, i.e. when the market was first opened or loaded.
        /// </summary>
        public DateTime OpenDate
        {
            get { return this.openDate; }
        }

        /// <summary>
        /// The scheduled start; StartDate moves to the moment the market goes in play.
        /// </summary>
        public DateTime BFDate
        {
            get { return this.bfDate; }
        }

        /// <summary>
        /// Expected race time in ms for horse racing markets; 0 when unknown.
        /// </summary>
        public int HorseLiveMax
        {
            get { return this.horseLiveMax; }
        }

        /// <summary>
        /// The market's state from the price stream (same as State).
        /// </summary>
        public MarketStatus Status
        {
            get { return this.state; }
        }

        /// <summary>
        /// A line market is one whose description holds a line range.
        /// </summary>
        public bool IsLine
        {
            // Read live from Description, so the value changes whenever Description is assigned,
            // though no PropertyChanged tells bindings.
            get { return Description != null && Description.LineRangeInfo != null; }
        }

        /// <summary>
        /// A plain odds market: not a line market and not an Asian handicap one, so one hedge
        /// over all selections applies.
        /// </summary>
        public bool IsMarketTypeOdds
        {
            // The test is an ordinal, case-sensitive substring check: any type containing
            // "ASIAN_HANDICAP" is excluded. A null market type counts as not Asian handicap, so
            // such a market is an odds market unless it is a line market.
            get { return !IsLine && (this.marketType == null || !this.marketType.Contains("ASIAN_HANDICAP")); }
        }

        /// <summary>
        /// A cash-out can be placed only when every active selection has a back and a lay price.
        /// </summary>
        public bool AllowSelectionsCashOut
        {
            get
            {
                // Only active selections count. Take three selections: one not active and without
                // prices, two active with both prices. The result is true. With no active
                // selection the result is false, because All over an empty list would be true.
                var active = this.selections.Where(l => l.Status == RunnerStatus.ACTIVE).ToList();
                return active.Count > 0 && active.All(l => l.BackOdd != null && l.LayOdd != null);
            }
        }

        public ObservableCollection<Selection> Selections
        {
            get { return this.selections; }
        }

        public ObservableCollection<Bet> Bets
        {
            get { return this.bets; }
        }

        public ObservableCollection<Bet> UnmatchedBets
        {
            get { return this.unmatchedBets; }
        }

        /// <summary>
        /// Bets sent (placed or cancelled) whose outcome the bets stream has not yet reported.
        /// </summary>
        public ObservableCollection<Bet> ProcessingBets
        {
            get { return this.processingBets; }
        }

        /// <summary>
        /// The last change that carried a market definition, replayed when the market is reused.
        /// </summary>
        public MarketChange LastMarketChange { get; set; }
        /// <summary>
        /// Assigning this raises nothing, so IsLine and IsMarketTypeOdds change silently.
        /// </summary>
        public MarketDescription Description { get; set; }
        /// <summary>
        /// Commission as a multiplier of winnings, e.g. 0.95 for 5 %.
        /// </summary>
        public double BFCommission { get; set; }
        /// <summary>
        /// Price pushes received; HasBetfairState is set from the second one on.
        /// </summary>
        public int Validation { get; set; }
        /// <summary>
        /// These flags and dates are plain auto-properties; writing them raises no PropertyChanged.
        /// </summary>
        public bool HasBetfairState { get; set; }
        public bool IsSoundOn { get; set; }
        public bool HasSounded { get; set; }
        public bool IsSoundCashOutOn { get; set; }
        public DateTime CashoutDate { get; set; }
        /// <summary>
        /// Read by the IsBetDelay getter, so it has to hold the delay's end before the delay flag
        /// is switched on.
        /// </summary>
        public DateTime BetDelayEnd { get; set; }
        public DateTime HorseBarEnd { get; set; }
        public DateTime LastRefreshDate { get; set; }

        public DateTime StartDate
        {
            get { return this.startDate; }
            set
            {
                // The setters from here on compare first, so a stream pushing the same value again
                // raises nothing.
                if (this.startDate != value)
                {
                    this.startDate = value;
                    OnPropertyChanged("StartDate");
                }
            }
        }
        public double TotalMatched
        {
            get { return this.totalMatched; }
            set
            {
                // Exact double comparison: a change of any size, however small, raises.
                if (this.totalMatched != value)
                {
                    this.totalMatched = value;
                    OnPropertyChanged("TotalMatched");
                }
            }
        }

        public string RaceType
        {
            get { return this.raceType; }
            set
            {
                if (this.raceType != value)
                {
                    this.raceType = value;
                    OnPropertyChanged("RaceType");
                }
            }
        }

        public int CashOutBuffer
        {
            get { return this.cashOutBuffer; }
            set
            {
                if (this.cashOutBuffer != value)
                {
                    this.cashOutBuffer = value;
                    OnPropertyChanged("CashOutBuffer");
                }
            }
        }

        public bool HasProfitLossPercentage
        {
            get { return this.hasProfitLossPercentage; }
            set
            {
                if (this.hasProfitLossPercentage != value)
                {
                    this.hasProfitLossPercentage = value;
                    OnPropertyChanged("HasProfitLossPercentage");
                }
            }
        }

        public bool IsOpen
        {
            get { return this.isOpen; }
            set
            {
                if (this.isOpen != value)
                {
                    this.isOpen = value;
                    OnPropertyChanged("IsOpen");
                }
            }
        }

        public MarketStatus State
        {
            get { return this.state; }
            set
            {
                if (this.state != value)
                {
                    this.state = value;
                    OnPropertyChanged("State");
                    // Status reads this same field, so both names are raised for bindings to
                    // either.
                    OnPropertyChanged("Status");
                }
            }
        }

        public int NumberWinners
        {
            get { return this.numberWinners; }
            set
            {
                if (this.numberWinners != value)
                {
                    this.numberWinners = value;
                    OnPropertyChanged("NumberWinners");
                }
            }
        }

        public bool IsGoingLive
        {
            get { return this.isGoingLive; }
            set
            {
                if (this.isGoingLive != value)
                {
                    this.isGoingLive = value;
                    OnPropertyChanged("IsGoingLive");
                }
            }
        }

        public bool HasVideo
        {
            get { return this.hasVideo; }
            set
            {
                if (this.hasVideo != value)
                {
                    this.hasVideo = value;
                    OnPropertyChanged("HasVideo");
                }
            }
        }

        public bool IsInPlay
        {
            get { return this.isInPlay; }
            set
            {
                if (this.isInPlay != value)
                {
                    this.isInPlay = value;
                    OnPropertyChanged("IsInPlay");
                }
            }
        }

        public double BackOverround
        {
            get { return this.backOverround; }
            set
            {
                if (this.backOverround != value)
                {
                    this.backOverround = value;
                    OnPropertyChanged("BackOverround");
                }
            }
        }

        public double LayOverround
        {
            get { return this.layOverround; }
            set
            {
                if (this.layOverround != value)
                {
                    this.layOverround = value;
                    OnPropertyChanged("LayOverround");
                }
            }
        }

        public int HorseBarProgress
        {
            get { return this.horseBarProgress; }
            set
            {
                if (this.horseBarProgress != value)
                {
                    this.horseBarProgress = value;
                    OnPropertyChanged("HorseBarProgress");
                }
            }
        }

        public string HorseBarText
        {
            get { return this.horseBarText; }
            set
            {
                if (this.horseBarText != value)
                {
                    this.horseBarText = value;
                    OnPropertyChanged("HorseBarText");
                }
            }
        }

        public Score Score
        {
            get { return this.score; }
            set
            {
                if (this.score != value)
                {
                    this.score = value;
                    OnPropertyChanged("Score");
                }
            }
        }

        public int ProfitType
        {
            get { return this.profitType; }
            set
            {
                if (this.profitType != value)
                {
                    this.profitType = value;
                    OnPropertyChanged("ProfitType");
                }
            }
        }

        public double Profit
        {
            get { return this.profit; }
            set
            {
                if (this.profit != value)
                {
                    this.profit = value;
                    OnPropertyChanged("Profit");
                }
            }
        }

        public bool AllowCashOut
        {
            get { return this.allowCashOut; }
            set
            {
                if (this.allowCashOut != value)
                {
                    this.allowCashOut = value;
                    OnPropertyChanged("AllowCashOut");
                }
            }
        }

        /// <summary>
        /// A bet delay lasts until BetDelayEnd.
        /// </summary>
        public bool IsBetDelay
        {
            // True only while the stored flag is set and the local clock is before BetDelayEnd.
            // When that time passes it turns false by itself, with no PropertyChanged.
            get { return this.isBetDelay && DateTime.Now < BetDelayEnd; }
            set
            {
                // Compares with the time-limited value, not the stored flag. If BetDelayEnd is
                // already past, assigning true stores it and raises, yet the getter still reads
                // false. Assigning false in that state stores nothing, so the old true comes back
                // if BetDelayEnd is later moved ahead. Setting BetDelayEnd first gives the
                // expected result.
                if (IsBetDelay != value)
                {
                    this.isBetDelay = value;
                    OnPropertyChanged("IsBetDelay");
                }
            }
        }

        public bool HasCashOut
        {
            get { return this.hasCashOut; }
            set
            {
                if (this.hasCashOut != value)
                {
                    this.hasCashOut = value;
                    // CashOut.MarketChanged listens for this name. Since it fires only on a
                    // change, the panel adds or removes the market once per switch.
                    OnPropertyChanged("HasCashOut");
                }
            }
        }

        public int BetDelay
        {
            get { return this.betDelay; }
            set
            {
                if (this.betDelay != value)
                {
                    this.betDelay = value;
                    OnPropertyChanged("BetDelay");
                }
            }
        }

        public int BetDelayMax
        {
            get { return this.betDelayMax; }
            set
            {
                if (this.betDelayMax != value)
                {
                    this.betDelayMax = value;
                    OnPropertyChanged("BetDelayMax");
                }
            }
        }

        public int BetDelayValue
        {
            get { return this.betDelayValue; }
            set
            {
                if (this.betDelayValue != value)
                {
                    this.betDelayValue = value;
                    OnPropertyChanged("BetDelayValue");
                }
            }
        }

        public string BetDelayText
        {
            get { return this.betDelayText; }
            set
            {
                if (this.betDelayText != value)
                {
                    this.betDelayText = value;
                    OnPropertyChanged("BetDelayText");
                }
            }
        }

        public TimeSpan Starting
        {
            get { return this.starting; }
            set
            {
                if (this.starting != value)
                {
                    this.starting = value;
                    OnPropertyChanged("Starting");
                }
            }
        }
        /// <summary>
        /// Neither the lock nor a duplicate check is used here, so the same selection added twice
        /// is listed twice.
        /// </summary>
        public void AddSelection(Selection selection)
        {
            this.selections.Add(selection);
        }

        public void MatchedBetsAdd(Bet bet)
        {
            Add(this.bets, bet);
        }

        /// <summary>
        /// A bet sent as a hedge stays one when the stream reports it.
        /// </summary>
        public void UnmatchedBetsAdd(Bet bet)
        {
            lock (this.lockBets)
            {
                // Looked up under the lock, before the add. A bet stays a hedge if it already was
                // one, or if a processing bet with the same id was sent as one.
                bet.IsHedge = bet.IsHedge || this.processingBets.Any(l => l.Id == bet.Id && l.IsHedge);
            }
            // If a bet with this id is already unmatched, this copy is dropped, though its IsHedge
            // may already have been set above.
            Add(this.unmatchedBets, bet);
        }

        /// <summary>
        /// The bets stream no longer reports the bet as open, so a cancel sent for it is over too:
        /// it also leaves the bets in processing.
        /// </summary>
        public void UnmatchedBetsRemove(Bet bet)
        {
            // Each removal takes the lock on its own, so another thread can briefly see the bet
            // gone from unmatched but still in processing.
            Remove(this.unmatchedBets, bet);
            Remove(this.processingBets, bet);
        }

        public void ProcessingBetsAdd(Bet bet)
        {
            Add(this.processingBets, bet);
        }

        /// <summary>
        /// Removes by id: the stream's copy of a bet stands for the one that was sent.
        /// </summary>
        public void ProcessingBetsRemove(Bet bet)
        {
            Remove(this.processingBets, bet);
        }

        private void Add(ObservableCollection<Bet> list, Bet bet)
        {
            lock (this.lockBets)
            {
                // Compared by Id only. A later copy with the same id, say one with a new stake, is
                // dropped and the first object stays. Two bets whose ids are both null count as
                // the same bet.
                if (!list.Any(l => l.Id == bet.Id))
                {
                    // CollectionChanged is raised on the calling thread while the lock is held, so
                    // its handlers run inside the lock.
                    list.Add(bet);
                }
            }
        }

        private void Remove(ObservableCollection<Bet> list, Bet bet)
        {
            lock (this.lockBets)
            {
                // ToList snapshots the matches first, because removing from the collection while
                // the Where query enumerates it would throw InvalidOperationException. Every entry
                // with the id is removed; when none matches, nothing happens.
                foreach (Bet item in list.Where(l => l.Id == bet.Id).ToList())
                {
                    list.Remove(item);
                }
            }
        }

        /// <summary>
        /// Lets go of the selections, bets, last change and score, and of every listener.
        /// </summary>
        public void Dispose()
        {
            lock (this.lockBets)
            {
                // Each Clear raises a Reset to anything bound to these collections, while their
                // listeners are still attached.
                this.selections.Clear();
                this.bets.Clear();
                this.unmatchedBets.Clear();
                this.processingBets.Clear();
            }
            LastMarketChange = null;
            // Assigned to the field, bypassing the Score setter, so no Score change is raised.
            this.score = null;
            // Drops every subscriber, CashOut.MarketChanged included. After this, HasCashOut
            // changes on this object reach no panel, and CashOut.Markets is not updated for it.
            PropertyChanged = null;
        }
    }
}
