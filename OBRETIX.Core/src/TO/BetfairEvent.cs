/*
 * Holds one event for display. Its identifying and scheduling values are fixed in the constructor,
 * the markets opened under it are gathered in Markets, and three values (video, data, score) raise
 * PropertyChanged so bindings refresh. Markets enter only through AddMarket, and the collection
 * raises its own change events to whatever is bound to it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using OBRETIX.Core.TO.APIStatus;
using OBRETIX.Core.TO.SportsData;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// The event view: its header taken from the first catalogue market, and the full markets
    /// opened under it.
    /// </summary>
    public class BetfairEvent
        : INotifyPropertyChanged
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
        /// Readonly, so anything bound to Markets always sees the same collection. AddMarket
        /// appends with no check for a market already present, so a market added twice is listed
        /// twice.
        /// </summary>
        private readonly ObservableCollection<Market> markets;
        private bool hasVideo;
        private bool hasData;
        private Score score;

        public BetfairEvent(string eventId, string eventName, string eventTypeId, string eventTypeName, string countryCode, string venue, string competitionId, string competitionName, DateTime startDate, string countryFlag, BetfairStatus betfairStatus)
        {
            this.Id = eventId;
            this.Name = eventName;
            this.EventTypeId = eventTypeId;
            this.EventTypeName = eventTypeName;
            this.CountryCode = countryCode;
            this.Venue = venue;
            this.CompetitionId = competitionId;
            this.CompetitionName = competitionName;
            this.StartDate = startDate;
            this.CountryFlag = countryFlag;
            // BetfairStatus is a class, so this keeps the caller's own instance. Timings its loops
            // record in CoreStatus are visible here as they happen.
            this.BetfairStatus = betfairStatus;
            this.markets = new ObservableCollection<Market>();
        }

        public string Id { get; }
        public string Name { get; }
        public string EventTypeId { get; }
        public string EventTypeName { get; }
        public string CountryCode { get; }
        public string Venue { get; }
        public string CompetitionId { get; }
        public string CompetitionName { get; }
        public DateTime StartDate { get; }
        public string CountryFlag { get; }
        public BetfairStatus BetfairStatus { get; }

        public ObservableCollection<Market> Markets
        {
            get { return this.markets; }
        }

        public bool HasVideo
        {
            get { return this.hasVideo; }
            set
            {
                // Raises on every assignment, even of the value already held, as do HasData and
                // Score. Market's setters, by contrast, compare first.
                this.hasVideo = value;
                OnPropertyChanged("HasVideo");
            }
        }

        public bool HasData
        {
            get { return this.hasData; }
            set
            {
                this.hasData = value;
                OnPropertyChanged("HasData");
            }
        }

        public Score Score
        {
            get { return this.score; }
            set
            {
                this.score = value;
                OnPropertyChanged("Score");
            }
        }

        public void AddMarket(Market market)
        {
            this.markets.Add(market);
        }
    }
}
