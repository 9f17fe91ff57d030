/*
 * Holds the display state of one ladder price. The price is fixed at construction. Every other
 * value has a setter that compares with the stored value and raises PropertyChanged only on a
 * change, so repeated writes of equal values cost the bindings nothing. Book sizes, the user's
 * unmatched stakes and the persistence flags have internal setters, so only this assembly writes
 * them. The marker flags, hedge and bet-delay values are public.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using OBRETIX.BetfairAPI.TO;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// One rung of a selection's ladder: the amounts offered at its price (BackSize from the back
    /// side of the book, LaySize from the lay side), the user's open stakes there, the hedge
    /// result and the bet markers shown on it.
    /// </summary>
    public class LadderInfo : INotifyPropertyChanged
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
        /// The rung's price has no setter, so a rung never moves to another price.
        /// </summary>
        private double odd;
        /// <summary>
        /// A plain List, not an observable collection. Adding or removing ids raises no event and
        /// takes no lock here, so the view learns of marker changes only through the notifying
        /// flags.
        /// </summary>
        private List<string> betIds;
        private double hedge;
        private bool hasTickOffsetBetsBack;
        private bool hasTickOffsetBetsLay;
        private bool hasStopLossBetsBack;
        private bool hasStopLossBetsLay;
        /// <summary>
        /// With BetDelayMax, IsBetDelay and BetDelaySide, this is the rung's own bet-delay marker.
        /// Unlike Market.IsBetDelay, IsBetDelay here does not expire when BetDelayEnd passes; it
        /// stays as last set.
        /// </summary>
        private DateTime betDelayEnd;
        private int betDelayMax;
        private bool isBetDelay;
        private Side betDelaySide;
        private double backSize;
        private double laySize;
        /// <summary>
        /// The user's unmatched stakes at this price, per side, kept apart from the book sizes
        /// offered by others.
        /// </summary>
        private double backUnmatched;
        private double layUnmatched;
        private bool isBackPersist;
        private bool isLayPersist;

        /// <summary>
        /// A new rung starts with no ids, every size, stake and the hedge at 0, every flag false
        /// and BetDelayEnd at DateTime.MinValue.
        /// </summary>
        public LadderInfo(double odd)
        {
            this.odd = odd;
            this.betIds = new List<string>();
        }

        public double Odd
        {
            get { return this.odd; }
        }

        /// <summary>
        /// Ids of the tick-offset and stop-loss bets marked on this rung.
        /// </summary>
        public List<string> BetIds
        {
            get { return this.betIds; }
        }

        public double Hedge
        {
            get { return this.hedge; }
            set
            {
                // Exact double comparison. Assigning 2.0 over 2.0 raises nothing, while NaN never
                // equals itself, so assigning NaN raises every time.
                if (this.hedge != value)
                {
                    this.hedge = value;
                    OnPropertyChanged("Hedge");
                }
            }
        }
        /// <summary>
        /// The four marker flags are independent, so one rung can show take-profit and stop-loss
        /// markers on both sides at once.
        /// </summary>
        public bool HasTickOffsetBetsBack
        {
            get { return this.hasTickOffsetBetsBack; }
            set
            {
                if (this.hasTickOffsetBetsBack != value)
                {
                    this.hasTickOffsetBetsBack = value;
                    OnPropertyChanged("HasTickOffsetBetsBack");
                }
            }
        }

        public bool HasTickOffsetBetsLay
        {
            get { return this.hasTickOffsetBetsLay; }
            set
            {
                if (this.hasTickOffsetBetsLay != value)
                {
                    this.hasTickOffsetBetsLay = value;
                    OnPropertyChanged("HasTickOffsetBetsLay");
                }
            }
        }

        public bool HasStopLossBetsBack
        {
            get { return this.hasStopLossBetsBack; }
            set
            {
                if (this.hasStopLossBetsBack != value)
                {
                    this.hasStopLossBetsBack = value;
                    OnPropertyChanged("HasStopLossBetsBack");
                }
            }
        }

        public bool HasStopLossBetsLay
        {
            get { return this.hasStopLossBetsLay; }
            set
            {
                if (this.hasStopLossBetsLay != value)
                {
                    this.hasStopLossBetsLay = value;
                    OnPropertyChanged("HasStopLossBetsLay");
                }
            }
        }

        public DateTime BetDelayEnd
        {
            get { return this.betDelayEnd; }
            set
            {
                // DateTime inequality compares ticks only. The same instant given with a different
                // Kind counts as unchanged and raises nothing.
                if (this.betDelayEnd != value)
                {
                    this.betDelayEnd = value;
                    OnPropertyChanged("BetDelayEnd");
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

        public bool IsBetDelay
        {
            get { return this.isBetDelay; }
            set
            {
                if (this.isBetDelay != value)
                {
                    this.isBetDelay = value;
                    OnPropertyChanged("IsBetDelay");
                }
            }
        }

        public Side BetDelaySide
        {
            get { return this.betDelaySide; }
            set
            {
                if (this.betDelaySide != value)
                {
                    this.betDelaySide = value;
                    OnPropertyChanged("BetDelaySide");
                }
            }
        }

        public double BackSize
        {
            get { return this.backSize; }
            // Internal setter: code outside this assembly can read the book sizes but cannot write
            // them.
            internal set
            {
                if (this.backSize != value)
                {
                    this.backSize = value;
                    OnPropertyChanged("BackSize");
                }
            }
        }

        public double LaySize
        {
            get { return this.laySize; }
            internal set
            {
                if (this.laySize != value)
                {
                    this.laySize = value;
                    OnPropertyChanged("LaySize");
                }
            }
        }

        public double BackUnmatched
        {
            get { return this.backUnmatched; }
            internal set
            {
                if (this.backUnmatched != value)
                {
                    this.backUnmatched = value;
                    OnPropertyChanged("BackUnmatched");
                }
            }
        }

        public double LayUnmatched
        {
            get { return this.layUnmatched; }
            internal set
            {
                if (this.layUnmatched != value)
                {
                    this.layUnmatched = value;
                    OnPropertyChanged("LayUnmatched");
                }
            }
        }

        public bool IsBackPersist
        {
            get { return this.isBackPersist; }
            // The per-side persistence flags are also written only from this assembly. Assigning
            // the current value raises nothing.
            internal set
            {
                if (this.isBackPersist != value)
                {
                    this.isBackPersist = value;
                    OnPropertyChanged("IsBackPersist");
                }
            }
        }

        public bool IsLayPersist
        {
            get { return this.isLayPersist; }
            internal set
            {
                if (this.isLayPersist != value)
                {
                    this.isLayPersist = value;
                    OnPropertyChanged("IsLayPersist");
                }
            }
        }
    }
}
