/*
 * Holds one user-defined view over markets: its selection criteria (event type, competitions,
 * market type, three odds indexes, odds and market visibility modes, a matched-volume range), its
 * state as a tab in the UI (selected, first or last position, z-order, shadows, colours, edit
 * mode), optional alert conditions, and the live collection of markets it currently shows.
 * Settable properties raise PropertyChanged so WPF bindings refresh, and several setters also
 * announce the computed properties that are derived from them. Layout values such as OddsWidth and
 * the OddNWidth strings are worked out from which selection columns the current markets show. The
 * Markets collection is registered for cross-thread binding access under a lock object shared by
 * every Filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Windows.Data;
using System.ComponentModel;
using OBRETIX.Core.TO.Alerts;
using System.Windows.Threading;
using System.Windows;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// Filter to filter events.
    /// </summary>
    public class Filter : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the handler to nothing first, so raising with no subscribers is a no-op; callers
        /// pass property names as literal strings, so a renamed property must have its string
        /// updated by hand or its bindings stop refreshing.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string name;
        private EventType eventType;
        /// <summary>
        /// May be null; CompetitionsCount, CompetitionsDescription, CompetitionIds and
        /// HasCompetitions each treat null the same as an empty list.
        /// </summary>
        private List<EventType> competitions;
        private string marketType;
        /// <summary>
        /// The three odds indexes are stored and exposed as given, with no range check.
        /// </summary>
        private int indexOdd1;
        private int indexOdd2;
        private int indexOdd3;
        private OddsVisibility oddsVisibility;
        private MatchedRange matchedRange;
        private MarketVisibility marketVisibility;
        private ObservableCollection<MarketInfo> markets;
        private bool active;
        /// <summary>
        /// Defaults to 50 in the constructor.
        /// </summary>
        private int numMarkets;
        private bool isLastItem;

        private bool isSearchFilter;
        private string searchQuery;

        /// <summary>
        /// Backs RemoveFilter, the only flag here that the constructor does not assign, so it
        /// starts at the bool default of false.
        /// </summary>
        private bool removeFilter;

        private bool isFirstItem;
        private int zIndex;
        private bool hasLeftShadow;
        private bool hasRightShadow;
        private string colorFilterSelected;
        private bool isEditable;
        private bool isAlert;
        private bool isRun;
        private ObservableCollection<OBRETIX.Core.TO.Alerts.Condition> conditions;
        private int order;
        private bool hasAlert;
        private string colorAlertSelected;
        private DateTime lastCheckDate;
        /// <summary>
        /// Created empty and exposed without a setter, so callers fill it in place.
        /// </summary>
        private List<MarketInfo> alertEvents;
        private bool isRecentFilter;
        private bool isSimpleAlert;
        private bool volumeOrder;

        public Filter(string name, EventType eventType, List<EventType> competitions, string marketType, int indexOdd1, int indexOdd2, int indexOdd3, OddsVisibility oddsVisibility, MatchedRange matchedRange, MarketVisibility marketVisibility, bool isFirstItem, bool isLastItem, bool isAlert, bool volumeOrder = false)
        {
            this.name = name;
            this.eventType = eventType;
            this.competitions = competitions;
            this.marketType = marketType;
            this.indexOdd1 = indexOdd1;
            this.indexOdd2 = indexOdd2;
            this.indexOdd3 = indexOdd3;
            this.oddsVisibility = oddsVisibility;
            this.matchedRange = matchedRange;
            this.marketVisibility = marketVisibility;

            // A new collection is created per filter; the Markets property has no setter, so
            // bindings always see this same instance.
            this.markets = new ObservableCollection<MarketInfo>();
            this.active = false;
            this.numMarkets = 50;
            this.isLastItem = isLastItem;
            this.isSearchFilter = false;
            this.searchQuery = string.Empty;
            this.isFirstItem = isFirstItem;
            this.zIndex = 0;
            this.hasLeftShadow = false;
            this.hasRightShadow = false;
            this.colorFilterSelected = string.Empty;
            this.isEditable = false;
            this.isAlert = isAlert;
            this.isRun = false;
            this.conditions = new ObservableCollection<OBRETIX.Core.TO.Alerts.Condition>();
            this.order = 0;
            this.hasAlert = false;
            this.alertEvents = new List<MarketInfo>();
            this.isRecentFilter = false;
            // Records construction time as the starting point for the last check.
            this.lastCheckDate = DateTime.Now;
            this.volumeOrder = volumeOrder;

            this.isSimpleAlert = false;

            // Queued to the UI dispatcher rather than run inline, so the synchronization is only
            // registered once the dispatcher processes the call; this requires Application.Current
            // to exist when a Filter is built.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Lets WPF read Markets from bindings while other threads change it, as long as
                // those threads hold the same lock object while writing.
                BindingOperations.EnableCollectionSynchronization(this.markets, _lockMarkets);
            }));
        }

        public string Name
        {
            get { return this.name; }
            set
            {
                if (this.name != value)
                {
                    this.name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Matches on the name alone; IsDefaultFilter further down also requires event type id "0".
        /// </summary>
        public bool IsDefault
        {
            get { return this.name == "Default"; }
        }

        /// <summary>
        /// Raises notifications only for the derived name and icon properties, which the bindings
        /// read from the event type.
        /// </summary>
        public EventType EventType
        {
            get { return this.eventType; }
            set
            {
                if (this.eventType != value)
                {
                    this.eventType = value;
                    OnPropertyChanged("EventTypeIcon");
                    OnPropertyChanged("EventTypeIconWhite");
                    OnPropertyChanged("EventTypeName");
                }
            }
        }
        public string EventTypeId
        {
            get { return this.eventType.Id; }
        }
        public string EventTypeName
        {
            get { return this.eventType.Name.ToUpper(); }
        }
        public string EventTypeIcon
        {
            get { return this.eventType.EventTypeIcon; }
        }
        public string EventTypeIconWhite
        {
            get { return this.eventType.EventTypeIconWhite; }
        }
        /// <summary>
        /// Notifies even when the same list instance is assigned again, so a caller that changed
        /// the list in place can reassign it to refresh the count, description and HasCompetitions
        /// bindings.
        /// </summary>
        public List<EventType> Competitions
        {
            get { return this.competitions; }
            set
            {
                if (this.competitions != value)
                {
                    this.competitions = value;
                }

                OnPropertyChanged("Competitions");
                OnPropertyChanged("CompetitionsCount");
                OnPropertyChanged("CompetitionsDescription");
                OnPropertyChanged("HasCompetitions");
            }
        }
        public int CompetitionsCount
        {
            get { return this.competitions == null ? 0 : this.competitions.Count; }
        }

        public bool VolumeOrder {
            get { return this.volumeOrder; }
        }

        /// <summary>
        /// For an alert filter the text is built from the condition descriptions and the
        /// competitions are ignored; otherwise the competition names are used, or "All
        /// competitions" when there are none. The result is upper-cased, so an empty non-alert
        /// filter shows "ALL COMPETITIONS" and an alert with no conditions shows an empty string.
        /// </summary>
        public string CompetitionsDescription
        {
            get
            {
                string competitionsDescription = string.Empty;
                if (!isAlert)
                {
                    if (this.competitions == null || this.competitions.Count == 0)
                    {
                        competitionsDescription = "All competitions";
                    }
                    else
                    {
                        competitionsDescription = string.Join(", ", this.competitions.Select(l => l.Name).ToArray());
                    }
                }
                else
                {
                    competitionsDescription = string.Join(", ", this.conditions.Select(l => l.Description).ToArray());
                }

                return competitionsDescription.ToUpper();
            }
        }

        /// <summary>
        /// Joins the competition ids with ", ", e.g. ids "1" and "7" give "1, 7"; returns an empty
        /// string when the list is null or empty.
        /// </summary>
        public string CompetitionIds
        {
            get
            {
                string competitionIds = string.Empty;
                if (this.competitions != null && this.competitions.Count > 0)
                {
                    competitionIds = string.Join(", ", this.competitions.Select(l => l.Id).ToArray());
                }
                return competitionIds;
            }
        }

        public string MarketType
        {
            get { return this.marketType; }
            // Assigns and notifies without comparing to the old value, and does not announce
            // HasMarketType.
            set
            {
                this.marketType = value;
                OnPropertyChanged("MarketType");
                OnPropertyChanged("MarketTypeText");
            }
        }
        public string MarketTypeText
        {
            // Turns underscores into spaces, e.g. "MATCH_ODDS" becomes "MATCH ODDS"; a null or
            // empty market type shows "Conditions".
            get { return !string.IsNullOrEmpty(this.marketType) ? this.marketType.Replace("_", " ") : "Conditions"; }
        }
        public bool HasMarketType
        {
            get { return !string.IsNullOrEmpty(this.marketType); }
        }

        public MarketVisibility MarketVisibility
        {
            get { return this.marketVisibility; }
            set
            {
                this.marketVisibility = value;
                OnPropertyChanged("MarketVisibility");
                OnPropertyChanged("MarketVisibilityInt");
            }
        }

        /// <summary>
        /// Maps ALL_MARKETS to 1, GOING_LIVE to 2, IN_PLAY to 3 and any other value to 0.
        /// </summary>
        public int MarketVisibilityInt
        {
            get { return this.marketVisibility == MarketVisibility.ALL_MARKETS ? 1 : this.marketVisibility == MarketVisibility.GOING_LIVE ? 2 : this.marketVisibility == MarketVisibility.IN_PLAY ? 3 : 0; }
        }

        /// <summary>
        /// Picks the singular only for exactly one market: "1 Market", "0 Markets", "12 Markets".
        /// </summary>
        public string MarketsCount
        {
            get { return this.markets.Count.ToString() + (this.markets.Count == 1 ? " Market" : " Markets"); }
        }

        public int NumMarkets
        {
            get { return this.numMarkets; }
            set
            {
                if (this.numMarkets != value)
                {
                    this.numMarkets = value;
                    OnPropertyChanged("NumMarkets");
                }
            }
        }

        public int IndexOdd1
        {
            get { return this.indexOdd1; }
            set
            {
                this.indexOdd1 = value;
                OnPropertyChanged("IndexOdd1");
            }
        }

        public int IndexOdd2
        {
            get { return this.indexOdd2; }
            set
            {
                this.indexOdd2 = value;
                OnPropertyChanged("IndexOdd2");
            }
        }

        public int IndexOdd3
        {
            get { return this.indexOdd3; }
            set
            {
                this.indexOdd3 = value;
                OnPropertyChanged("IndexOdd3");
            }
        }

        /// <summary>
        /// Announces the three IsVisibility flags as well, since each is derived from this value.
        /// </summary>
        public OddsVisibility OddsVisibility
        {
            get { return this.oddsVisibility; }
            set
            {
                this.oddsVisibility = value;
                OnPropertyChanged("OddsVisibility");
                OnPropertyChanged("IsVisibilityBack");
                OnPropertyChanged("IsVisibilityLay");
                OnPropertyChanged("IsVisibilityAll");
            }
        }
        public bool IsVisibilityBack
        {
            get { return this.oddsVisibility == OddsVisibility.ONLY_BACK; }
        }
        public bool IsVisibilityLay
        {
            get { return this.oddsVisibility == OddsVisibility.ONLY_LAY; }
        }
        public bool IsVisibilityAll
        {
            get { return this.oddsVisibility == OddsVisibility.BACK_LAY; }
        }

        public MatchedRange MatchedRange
        {
            get { return this.matchedRange; }
            set
            {
                this.matchedRange = value;
                OnPropertyChanged("MatchedRange");
                OnPropertyChanged("MatchedRanges");
                OnPropertyChanged("HasMatchedRange");
            }
        }

        /// <summary>
        /// Produces a suffix only when the range is narrowed: Min 10 with Max at Double.MaxValue
        /// gives " [10, ∞]", Min 0 with Max 500 gives " [0, 500]", and Min 0 with Max at
        /// Double.MaxValue gives an empty string. The same test drives HasMatchedRange.
        /// </summary>
        public string MatchedRanges
        {
            get { return (this.matchedRange.Min > 0 || this.matchedRange.Max < Double.MaxValue) ? string.Format(" [{0}, {1}]", this.matchedRange.Min, this.matchedRange.Max == Double.MaxValue ? "∞" : this.matchedRange.Max.ToString()) : string.Empty; }
        }

        public bool HasMatchedRange
        {
            get { return this.matchedRange.Min > 0 || this.matchedRange.Max < Double.MaxValue; }
        }

        public bool IsSearchFilter
        {
            get { return this.isSearchFilter; }
            set
            {
                this.isSearchFilter = value;
                OnPropertyChanged("IsSearchFilter");
            }
        }

        public string SearchQuery
        {
            get { return this.searchQuery; }
            set
            {
                this.searchQuery = value;
                OnPropertyChanged("SearchQuery");
            }
        }

        /// <summary>
        /// Exposed as IsSelected but stored in the active field, which the constructor sets to
        /// false.
        /// </summary>
        public bool IsSelected
        {
            get { return this.active; }
            set
            {
                if (this.active != value)
                {
                    this.active = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public bool RemoveFilter
        {
            get { return this.removeFilter; }
            set
            {
                if (this.removeFilter != value)
                {
                    this.removeFilter = value;
                    OnPropertyChanged("RemoveFilter");
                }
            }
        }

        /// <summary>
        /// Read-only reference to the collection registered for cross-thread binding in the
        /// constructor.
        /// </summary>
        public ObservableCollection<MarketInfo> Markets
        {
            get { return this.markets; }
        }

        public bool IsLastItem
        {
            get { return this.isLastItem; }
            set
            {
                if (this.isLastItem != value)
                {
                    this.isLastItem = value;
                    OnPropertyChanged("IsLastItem");
                }
            }
        }

        public bool IsFirstItem
        {
            get { return this.isFirstItem; }
            set
            {
                if (this.isFirstItem != value)
                {
                    this.isFirstItem = value;
                    OnPropertyChanged("IsFirstItem");
                }
            }
        }

        public int ZIndex
        {
            get { return this.zIndex; }
            set
            {
                if (this.zIndex != value)
                {
                    this.zIndex = value;
                    OnPropertyChanged("ZIndex");
                }
            }
        }

        public bool HasLeftShadow
        {
            get { return this.hasLeftShadow; }
            set
            {
                if (this.hasLeftShadow != value)
                {
                    this.hasLeftShadow = value;
                    OnPropertyChanged("HasLeftShadow");
                }
            }
        }

        public bool HasRightShadow
        {
            get { return this.hasRightShadow; }
            set
            {
                if (this.hasRightShadow != value)
                {
                    this.hasRightShadow = value;
                    OnPropertyChanged("HasRightShadow");
                }
            }
        }

        public string ColorFilterSelected
        {
            get { return this.colorFilterSelected; }
            set
            {
                if (this.colorFilterSelected != value)
                {
                    this.colorFilterSelected = value;
                    OnPropertyChanged("ColorFilterSelected");
                }
            }
        }

        public string ColorAlertSelected
        {
            get { return this.colorAlertSelected; }
            set
            {
                if (this.colorAlertSelected != value)
                {
                    this.colorAlertSelected = value;
                    OnPropertyChanged("ColorAlertSelected");
                }
            }
        }

        public bool IsEditable
        {
            get { return this.isEditable; }
            set
            {
                if (this.isEditable != value)
                {
                    this.isEditable = value;
                    OnPropertyChanged("IsEditable");
                }
            }
        }

        /// <summary>
        /// Width for the odds area. Alert filters use 70 plus 30 per condition (3 conditions give
        /// 160). For event type "Search" it is 270. Otherwise each of the three selection columns
        /// counts as shown when at least one market has its ShowSelN flag set; with OddsVisibility
        /// NONE each shown column adds 90, otherwise 45.
        /// </summary>
        public double OddsWidth
        {
            get
            {
                double width;

                if (!isAlert)
                {
                    if (!this.eventType.Name.Equals("Search"))
                    {
                        if (this.oddsVisibility == OddsVisibility.NONE)
                        {
                            // When all three columns are shown this test fails and the width goes
                            // straight to the full three-column value.
                            if (this.markets.Count(l => l.ShowSel1) <= 0 || this.markets.Count(l => l.ShowSel2) <= 0 || this.markets.Count(l => l.ShowSel3) <= 0)
                            {
                                // The six branches below cover exactly two or exactly one shown
                                // column; the final else is reached only when no column is shown,
                                // which gets the same width as all three.
                                if (this.markets.Count(l => l.ShowSel1) > 0 && this.markets.Count(l => l.ShowSel2) > 0 && this.markets.Count(l => l.ShowSel3) <= 0)
                                {
                                    width = 180;
                                }
                                else if (this.markets.Count(l => l.ShowSel1) > 0 && this.markets.Count(l => l.ShowSel2) <= 0 && this.markets.Count(l => l.ShowSel3) > 0)
                                {
                                    width = 180;
                                }
                                else if (this.markets.Count(l => l.ShowSel1) <= 0 && this.markets.Count(l => l.ShowSel2) > 0 && this.markets.Count(l => l.ShowSel3) > 0)
                                {
                                    width = 180;
                                }
                                else if (this.markets.Count(l => l.ShowSel1) > 0 && this.markets.Count(l => l.ShowSel2) <= 0 && this.markets.Count(l => l.ShowSel3) <= 0)
                                {
                                    width = 90;
                                }
                                else if (this.markets.Count(l => l.ShowSel1) <= 0 && this.markets.Count(l => l.ShowSel2) > 0 && this.markets.Count(l => l.ShowSel3) <= 0)
                                {
                                    width = 90;
                                }
                                else if (this.markets.Count(l => l.ShowSel1) <= 0 && this.markets.Count(l => l.ShowSel2) <= 0 && this.markets.Count(l => l.ShowSel3) > 0)
                                {
                                    width = 90;
                                }
                                else
                                {
                                    width = 270;
                                }
                            }
                            else
                            {
                                width = 270;
                            }
                        }
                        else
                        {
                            // Same column rules as the NONE branch above with every width halved:
                            // one column 45, two 90, three or none 135.
                            if (this.markets.Count(l => l.ShowSel1) <= 0 || this.markets.Count(l => l.ShowSel2) <= 0 || this.markets.Count(l => l.ShowSel3) <= 0)
                            {
                                if (this.markets.Count(l => l.ShowSel1) > 0 && this.markets.Count(l => l.ShowSel2) > 0 && this.markets.Count(l => l.ShowSel3) <= 0)
                                {
                                    width = 90;
                                }
                                else if (this.markets.Count(l => l.ShowSel1) > 0 && this.markets.Count(l => l.ShowSel2) <= 0 && this.markets.Count(l => l.ShowSel3) > 0)
                                {
                                    width = 90;
                                }
                                else if (this.markets.Count(l => l.ShowSel1) <= 0 && this.markets.Count(l => l.ShowSel2) > 0 && this.markets.Count(l => l.ShowSel3) > 0)
                                {
                                    width = 90;
                                }
                                else if (this.markets.Count(l => l.ShowSel1) > 0 && this.markets.Count(l => l.ShowSel2) <= 0 && this.markets.Count(l => l.ShowSel3) <= 0)
                                {
                                    width = 45;
                                }
                                else if (this.markets.Count(l => l.ShowSel1) <= 0 && this.markets.Count(l => l.ShowSel2) > 0 && this.markets.Count(l => l.ShowSel3) <= 0)
                                {
                                    width = 45;
                                }
                                else if (this.markets.Count(l => l.ShowSel1) <= 0 && this.markets.Count(l => l.ShowSel2) <= 0 && this.markets.Count(l => l.ShowSel3) > 0)
                                {
                                    width = 45;
                                }
                                else
                                {
                                    width = 135;
                                }
                            }
                            else
                            {
                                width = 135;
                            }
                        }
                    }
                    else
                    {
                        width = 270;
                    }
                }
                else
                {
                    // Counts conditions only; market contents play no part for an alert.
                    width = (70 + (this.conditions.Count * 30));
                }

                return width;
            }
            // The assigned value is discarded; assigning anything only raises the notification so
            // bindings read the computed width again after the markets change.
            set
            {
                OnPropertyChanged("OddsWidth");
            }
        }
        /// <summary>
        /// Returns a grid width string: "*" takes a share of the space and "0" collapses the
        /// column. It is "0" only when no market shows selection 1, and "Search" always gets "*".
        /// Odd2Width and Odd3Width apply the same rule to selections 2 and 3.
        /// </summary>
        public string Odd1Width
        {
            get
            {
                string width;

                if (!this.eventType.Name.Equals("Search"))
                {
                    if (this.markets.Count(l => l.ShowSel1) > 0)
                    {
                        width = "*";
                    }
                    else
                    {
                        width = "0";
                    }
                }
                else
                {
                    width = "*";
                }

                return width;
            }
        }
        public string Odd2Width
        {
            get
            {
                string width;

                if (!this.eventType.Name.Equals("Search"))
                {
                    if (this.markets.Count(l => l.ShowSel2) > 0)
                    {
                        width = "*";
                    }
                    else
                    {
                        width = "0";
                    }
                }
                else
                {
                    width = "*";
                }

                return width;
            }
        }
        public string Odd3Width
        {
            get
            {
                string width;

                if (!this.eventType.Name.Equals("Search"))
                {
                    if (this.markets.Count(l => l.ShowSel3) > 0)
                    {
                        width = "*";
                    }
                    else
                    {
                        width = "0";
                    }
                }
                else
                {
                    width = "*";
                }

                return width;
            }
        }
        /// <summary>
        /// True for "Search", otherwise true when any market shows at least one of the three
        /// selections.
        /// </summary>
        public bool ShowOdds
        {
            get { return !this.eventType.Name.Equals("Search") ? this.markets.Count(l => l.ShowSel1 || l.ShowSel2 || l.ShowSel3) > 0 : true; }
        }
        /// <summary>
        /// Needs more than one competition, so a filter with exactly one competition reports false
        /// even though CompetitionsCount is 1.
        /// </summary>
        public bool HasCompetitions
        {
            get
            {
                return this.competitions != null && this.competitions.Count > 1;
            }
        }

        public bool IsAlert
        {
            get { return this.isAlert; }
            // Changes no notification, so bindings on IsAlert or on the alert-dependent widths and
            // descriptions keep old values until something else refreshes them.
            set
            {
                this.isAlert = value;
            }
        }
        public bool IsRun
        {
            get { return this.isRun; }
            set
            {
                if (this.isRun != value)
                {
                    this.isRun = value;
                    OnPropertyChanged("IsRun");
                }
            }
        }
        /// <summary>
        /// Replacing the collection also refreshes CompetitionsDescription, which lists condition
        /// descriptions for alert filters; adding to the existing collection raises neither
        /// notification.
        /// </summary>
        public ObservableCollection<OBRETIX.Core.TO.Alerts.Condition> Conditions
        {
            get { return this.conditions; }
            set
            {
                if (this.conditions != value)
                {
                    this.conditions = value;
                    OnPropertyChanged("Conditions");
                    OnPropertyChanged("CompetitionsDescription");
                }
            }
        }

        public bool HasAlert
        {
            get { return this.hasAlert; }
            set
            {
                if (this.hasAlert != value)
                {
                    this.hasAlert = value;
                    OnPropertyChanged("HasAlert");
                }
            }
        }

        public bool IsSimpleAlert
        {
            get { return this.isSimpleAlert; }
            set
            {
                if (this.isSimpleAlert != value)
                {
                    this.isSimpleAlert = value;
                    OnPropertyChanged("IsSimpleAlert");
                }
            }
        }

        /// <summary>
        /// Plain stored value with no change notification.
        /// </summary>
        public int Order
        {
            get { return this.order; }
            set { this.order = value; }
        }

        /// <summary>
        /// Stricter than IsDefault: the name must be "Default" and the event type id must be "0".
        /// </summary>
        public bool IsDefaultFilter
        {
            get { return this.name == "Default" && this.eventType.Id == "0"; }
        }

        /// <summary>
        /// Same count as MarketsCount, returned as a number instead of display text.
        /// </summary>
        public int MarketsNumber
        {
            get { return this.markets.Count; }
        }

        public List<MarketInfo> AlertEvents
        {
            get { return this.alertEvents; }
        }

        public bool IsRecentFilter
        {
            get { return this.isRecentFilter; }
            set
            {
                if (this.isRecentFilter != value)
                {
                    this.isRecentFilter = value;
                    OnPropertyChanged("IsRecentFilter");
                }
            }
        }

        /// <summary>
        /// Static, so one lock object is shared by the Markets collections of all Filter instances,
        /// and any writer must lock this object while changing a collection.
        /// </summary>
        private static object _lockMarkets = new object();
    }
}
