/*
 * Holds the cash-out panel's display settings and last exchange error, plus a live list of markets
 * that offer a cash-out. MarketChanged maintains that list; it is wired as a PropertyChanged
 * handler on markets, and when a market raises HasCashOut it adds or removes that market under a
 * lock. The stake percentage is fixed at construction, while the other settings raise
 * PropertyChanged on every set, even when unchanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// The cash-out panel: the settings it shows with, the last exchange error, and the markets
    /// that offer a cash-out now. Factory hooks MarketChanged to every full market it builds.
    /// </summary>
    public class CashOut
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
        /// Serializes MarketChanged calls raised from different threads, so the Contains check and
        /// the add cannot interleave and list a market twice. Nothing else here takes this lock.
        /// </summary>
        private readonly object sync = new object();
        private readonly ObservableCollection<Market> markets;
        private bool isHighlightMarketsVisible;
        private int cashOutBuffer;
        private bool hasProfitLossPercentage;
        private double percentageStake;
        private bool isBetfairErrorsVisible;
        private string errorBetfair;

        public CashOut(bool hasProfitLossPercentage, double percentageStake)
        {
            this.hasProfitLossPercentage = hasProfitLossPercentage;
            this.percentageStake = percentageStake;
            this.markets = new ObservableCollection<Market>();
        }

        public ObservableCollection<Market> Markets
        {
            get { return this.markets; }
        }

        public double PercentageStake
        {
            get { return this.percentageStake; }
        }

        public bool IsHighlightMarketsVisible
        {
            get { return this.isHighlightMarketsVisible; }
            set
            {
                this.isHighlightMarketsVisible = value;
                OnPropertyChanged("IsHighlightMarketsVisible");
            }
        }

        public int CashOutBuffer
        {
            get { return this.cashOutBuffer; }
            set
            {
                this.cashOutBuffer = value;
                OnPropertyChanged("CashOutBuffer");
            }
        }

        public bool HasProfitLossPercentage
        {
            get { return this.hasProfitLossPercentage; }
            set
            {
                this.hasProfitLossPercentage = value;
                OnPropertyChanged("HasProfitLossPercentage");
            }
        }

        public bool IsBetfairErrorsVisible
        {
            get { return this.isBetfairErrorsVisible; }
            set
            {
                this.isBetfairErrorsVisible = value;
                OnPropertyChanged("IsBetfairErrorsVisible");
            }
        }

        public string ErrorBetfair
        {
            get { return this.errorBetfair; }
            set
            {
                this.errorBetfair = value;
                OnPropertyChanged("ErrorBetfair");
            }
        }

        /// <summary>
        /// A market joins Markets when its HasCashOut turns true and leaves when it turns false.
        /// </summary>
        public void MarketChanged(object sender, PropertyChangedEventArgs e)
        {
            Market market = sender as Market;
            // Any other property name, or a sender that is not a Market, returns at once. So the
            // handler can be attached to a market without filtering which properties it hears
            // about.
            if (market == null || e.PropertyName != "HasCashOut")
            {
                return;
            }
            lock (this.sync)
            {
                // Contains keeps a market listed once even if true arrives again for it, for
                // example when the handler was attached twice.
                if (market.HasCashOut && !this.markets.Contains(market))
                {
                    // ObservableCollection raises CollectionChanged on the thread that raised
                    // HasCashOut, and it does so while the lock is held.
                    this.markets.Add(market);
                }
                else if (!market.HasCashOut)
                {
                    // Removing a market that is not in the list has no effect, so false for an
                    // unlisted market changes nothing.
                    this.markets.Remove(market);
                }
            }
        }
    }
}
