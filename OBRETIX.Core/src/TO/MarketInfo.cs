/*
 * Keeps one market's row in a filter up to date from price pushes and raises PropertyChanged so
 * bound views refresh. ProcessWhiteLabelMarketChangeCommand maps the pushed status, replaces the
 * matched volume, writes best back and lay prices into the selections already in the list, then
 * recomputes ShowSel1..3 through HasPrice. The constructor creates Selections and Conditions
 * empty, and other code fills them. A push can only price a runner whose selection has already
 * been added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using OBRETIX.BetfairAPI.TO;
using OBRETIX.WhiteLabelApi.TO;
using WT.BetfairSwagger.Model;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// A market row in a filter: its state, matched volume and the prices of its selections, kept
    /// up to date by the price pushes.
    /// </summary>
    public class MarketInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every setter compares before calling this, so a push that repeats the current value
        /// raises no event.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string id;
        private string eventId;
        private DateTime startDate;
        private int order;
        private List<SelectionInfo> selections;
        private ObservableCollection<OBRETIX.Core.TO.Alerts.Condition> conditions;
        private MarketStatus status;
        private double totalMatched;
        private bool showSel1;
        private bool showSel2;
        private bool showSel3;
        private string raceType;
        private bool hasBetfairTV;
        private string sel1;
        private string sel2;
        private string sel3;

        /// <summary>
        /// The names, venue, competition and country are accepted but not kept: nothing reads them
        /// from the row.
        /// </summary>
        public MarketInfo(string id, string eventTypeId, string eventTypeName, string eventId, string eventName, string venue, string competitionName, string name, DateTime startDate, double totalMatched, string countryFlag, string countryCode, int order)
        {
            this.id = id;
            this.eventId = eventId;
            this.startDate = startDate;
            this.totalMatched = totalMatched;
            this.order = order;
            // A row stays INACTIVE until a push carries a market definition with a status.
            this.status = MarketStatus.INACTIVE;
            // Starts empty: pushes never add selections, so a runner sent before its selection is
            // added is skipped.
            this.selections = new List<SelectionInfo>();
            this.conditions = new ObservableCollection<OBRETIX.Core.TO.Alerts.Condition>();
        }

        public string Id
        {
            get { return this.id; }
        }

        public string EventId
        {
            get { return this.eventId; }
        }

        public DateTime StartDate
        {
            get { return this.startDate; }
        }

        public int Order
        {
            get { return this.order; }
        }

        public List<SelectionInfo> Selections
        {
            get { return this.selections; }
        }

        public ObservableCollection<OBRETIX.Core.TO.Alerts.Condition> Conditions
        {
            get { return this.conditions; }
        }

        public MarketStatus Status
        {
            get { return this.status; }
            // Only pushes change the state, through the status mapping below.
            private set
            {
                if (this.status != value)
                {
                    this.status = value;
                    OnPropertyChanged("Status");
                }
            }
        }
        public double TotalMatched
        {
            get { return this.totalMatched; }
            private set
            {
                if (this.totalMatched != value)
                {
                    this.totalMatched = value;
                    OnPropertyChanged("TotalMatched");
                }
            }
        }

        /// <summary>
        /// Recomputed after every push. A false value means the first selection has neither a back
        /// nor a lay price.
        /// </summary>
        public bool ShowSel1
        {
            get { return this.showSel1; }
            private set
            {
                if (this.showSel1 != value)
                {
                    this.showSel1 = value;
                    OnPropertyChanged("ShowSel1");
                }
            }
        }

        public bool ShowSel2
        {
            get { return this.showSel2; }
            private set
            {
                if (this.showSel2 != value)
                {
                    this.showSel2 = value;
                    OnPropertyChanged("ShowSel2");
                }
            }
        }

        public bool ShowSel3
        {
            get { return this.showSel3; }
            private set
            {
                if (this.showSel3 != value)
                {
                    this.showSel3 = value;
                    OnPropertyChanged("ShowSel3");
                }
            }
        }

        /// <summary>
        /// Unlike the price fields, this and HasBetfairTV and Sel1..3 are public setters that
        /// pushes never touch.
        /// </summary>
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

        public bool HasBetfairTV
        {
            get { return this.hasBetfairTV; }
            set
            {
                if (this.hasBetfairTV != value)
                {
                    this.hasBetfairTV = value;
                    OnPropertyChanged("HasBetfairTV");
                }
            }
        }

        public string Sel1
        {
            get { return this.sel1; }
            set
            {
                if (this.sel1 != value)
                {
                    this.sel1 = value;
                    OnPropertyChanged("Sel1");
                }
            }
        }

        public string Sel2
        {
            get { return this.sel2; }
            set
            {
                if (this.sel2 != value)
                {
                    this.sel2 = value;
                    OnPropertyChanged("Sel2");
                }
            }
        }

        public string Sel3
        {
            get { return this.sel3; }
            set
            {
                if (this.sel3 != value)
                {
                    this.sel3 = value;
                    OnPropertyChanged("Sel3");
                }
            }
        }
        /// <summary>
        /// Applies one price push: the state from a market definition (OPEN shows as ACTIVE), the
        /// matched volume, and the best prices of each runner sent (a runner change without
        /// handicap matches by id alone). ShowSel1..3 then tell whether the first three selections
        /// have any price. runDate is not used by the row.
        /// </summary>
        public void ProcessWhiteLabelMarketChangeCommand(MarketChange change, DateTime runDate)
        {
            if (change.MarketDefinition != null && change.MarketDefinition.Status != null)
            {
                // Any status other than OPEN, SUSPENDED or CLOSED maps to INACTIVE. A definition
                // without a status leaves the current state unchanged.
                Status = change.MarketDefinition.Status == MarketDefinition.StatusEnum.OPEN ? MarketStatus.ACTIVE : change.MarketDefinition.Status == MarketDefinition.StatusEnum.SUSPENDED ? MarketStatus.SUSPENDED : change.MarketDefinition.Status == MarketDefinition.StatusEnum.CLOSED ? MarketStatus.CLOSED : MarketStatus.INACTIVE;
            }
            if (change.Tv != null)
            {
                // Replaces the total rather than adding to it: a Tv of 1500 sets 1500 whatever was
                // held before.
                TotalMatched = (double)change.Tv;
            }
            if (change.Rc != null)
            {
                foreach (Rc runner in change.Rc)
                {
                    // Without Hc the first selection with the same id matches, whatever its
                    // handicap. With Hc, runner 101 at -1.5 matches only selection 101 whose
                    // Handicap is -1.5.
                    SelectionInfo sel = this.selections.FirstOrDefault(l => l.Id == runner.Id && (runner.Hc == null || l.Handicap == runner.Hc));
                    if (sel != null)
                    {
                        // Both sides are overwritten for each runner sent, from the Atb and Atl
                        // lists exactly as they arrived.
                        sel.BackOdd = Tool.GetBestPrice(runner.Atb, true);
                        sel.LayOdd = Tool.GetBestPrice(runner.Atl, false);
                    }
                }
            }
            // Runs even when the push had no runner changes, so the flags also catch selections
            // added since the last push.
            ShowSel1 = HasPrice(0);
            ShowSel2 = HasPrice(1);
            ShowSel3 = HasPrice(2);
        }

        private bool HasPrice(int index)
        {
            // An index past the end counts as unpriced: a two-selection market always gets
            // ShowSel3 false. One side priced is enough.
            return this.selections.Count > index && (this.selections[index].BackOdd != null || this.selections[index].LayOdd != null);
        }
    }
}
