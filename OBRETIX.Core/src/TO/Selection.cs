using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using OBRETIX.BetfairAPI.TO;
using OBRETIX.WhiteLabelApi.TO;
using WT.BetfairSwagger.Model;

namespace OBRETIX.Core.TO
{
    /// <summary>
    /// One runner of a full market: its best prices and ladder, the user's position on it and the
    /// bets kept for it locally.
    /// </summary>
    public class Selection : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private long id;
        private string name;
        private double handicap;
        private int sort;
        private Dictionary<string, string> metadata;
        private bool hasProfitLossPercentage;
        private ImageSource jockeyImage;
        private int horseRefIndex;
        private int horseMinIndex;
        private double profit;
        private double profitIfLose;
        private double level;
        private bool hasHedge;
        private RunnerStatus status;
        private double? backOdd;
        private double? layOdd;
        private double wom;
        private double sessionProfit;
        private double betsStakeBack;
        private double betsStakeLay;
        private List<double> avgWom;
        private Dictionary<double, LadderInfo> ladderData;
        private List<Bet> stopLossBets;
        private List<string> removeTickOffsetIds;
        private List<string> removeStopLossIds;

        /// <summary>
        /// The ladder has a rung per exchange price, or, for a line market (lineRangeInfo set), a
        /// rung per line from its minimum to its maximum in steps of its interval. The price and
        /// bet options, the commission and the stake percentage are accepted but not kept.
        /// </summary>
        public Selection(long id, string name, double handicap, Dictionary<string, string> metadata, int sort, double innerPrice, double midlePrice, double outerPrice, Options options, double bfCommission, MarketLineRangeInfo lineRangeInfo, bool hasProfitLossPercentage, double percentageStake)
        {
            this.id = id;
            this.name = name;
            this.handicap = handicap;
            this.metadata = metadata;
            this.sort = sort;
            this.hasProfitLossPercentage = hasProfitLossPercentage;
            this.status = RunnerStatus.ACTIVE;
            this.avgWom = new List<double>();
            this.stopLossBets = new List<Bet>();
            this.removeTickOffsetIds = new List<string>();
            this.removeStopLossIds = new List<string>();
            this.ladderData = new Dictionary<double, LadderInfo>();
            if (lineRangeInfo != null && lineRangeInfo.Interval > 0)
            {
                for (int i = 0; lineRangeInfo.MinUnitValue + i * lineRangeInfo.Interval <= lineRangeInfo.MaxUnitValue + 1e-9; i++)
                {
                    double line = Math.Round(lineRangeInfo.MinUnitValue + i * lineRangeInfo.Interval, 2);
                    this.ladderData[line] = new LadderInfo(line);
                }
            }
            else
            {
                foreach (double odd in Tool.Ladder)
                {
                    this.ladderData[odd] = new LadderInfo(odd);
                }
            }
            // The in-play minimum only moves down, so it starts at the top of the ladder.
            this.horseMinIndex = Tool.Ladder.Count - 1;
        }

        public long Id
        {
            get { return this.id; }
        }

        public string Name
        {
            get { return this.name; }
        }

        /// <summary>
        /// "selectionId_handicap" in invariant culture, as in BetChange.SelectionKey: "101_0",
        /// "101_-1.5".
        /// </summary>
        public string Key
        {
            get { return string.Format(CultureInfo.InvariantCulture, "{0}_{1}", this.id, this.handicap); }
        }

        /// <summary>
        /// Cloth (or trap) number from the runner metadata; 0 when none.
        /// </summary>
        public int Number
        {
            get
            {
                string value;
                int number;
                return this.metadata != null && this.metadata.TryGetValue("CLOTH_NUMBER", out value) && int.TryParse(value, out number) ? number : 0;
            }
        }

        /// <summary>
        /// The colours image from the runner metadata when it is a full http(s) address; null
        /// otherwise, so no download is tried.
        /// </summary>
        public string ImageUrl
        {
            get
            {
                string value;
                Uri uri;
                return this.metadata != null && this.metadata.TryGetValue("COLOURS_FILENAME", out value) && Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http") ? value : null;
            }
        }

        /// <summary>
        /// The last five weights of money; the market loop adds one a pass.
        /// </summary>
        public List<double> AvgWom
        {
            get { return this.avgWom; }
        }

        public Dictionary<double, LadderInfo> LadderData
        {
            get { return this.ladderData; }
        }

        public List<Bet> StopLossBets
        {
            get { return this.stopLossBets; }
        }

        public List<string> RemoveTickOffsetIds
        {
            get { return this.removeTickOffsetIds; }
        }

        public List<string> RemoveStopLossIds
        {
            get { return this.removeStopLossIds; }
        }

        /// <summary>
        /// Scratch totals for the profit rebuild; copied to Profit and ProfitIfLose when done.
        /// </summary>
        public double ProfitAux { get; set; }
        public double ProfitIfLoseAux { get; set; }

        public double Handicap
        {
            get { return this.handicap; }
            set
            {
                if (this.handicap != value)
                {
                    this.handicap = value;
                    OnPropertyChanged("Handicap");
                    OnPropertyChanged("Key");
                }
            }
        }
        public int Sort
        {
            get { return this.sort; }
            set
            {
                if (this.sort != value)
                {
                    this.sort = value;
                    OnPropertyChanged("Sort");
                }
            }
        }

        public Dictionary<string, string> Metadata
        {
            get { return this.metadata; }
            set
            {
                if (this.metadata != value)
                {
                    this.metadata = value;
                    OnPropertyChanged("Metadata");
                    OnPropertyChanged("Number");
                    OnPropertyChanged("ImageUrl");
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

        public ImageSource JockeyImage
        {
            get { return this.jockeyImage; }
            set
            {
                if (this.jockeyImage != value)
                {
                    this.jockeyImage = value;
                    OnPropertyChanged("JockeyImage");
                }
            }
        }

        public int HorseRefIndex
        {
            get { return this.horseRefIndex; }
            set
            {
                if (this.horseRefIndex != value)
                {
                    this.horseRefIndex = value;
                    OnPropertyChanged("HorseRefIndex");
                }
            }
        }

        public int HorseMinIndex
        {
            get { return this.horseMinIndex; }
            set
            {
                if (this.horseMinIndex != value)
                {
                    this.horseMinIndex = value;
                    OnPropertyChanged("HorseMinIndex");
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

        public double ProfitIfLose
        {
            get { return this.profitIfLose; }
            set
            {
                if (this.profitIfLose != value)
                {
                    this.profitIfLose = value;
                    OnPropertyChanged("ProfitIfLose");
                }
            }
        }

        public double Level
        {
            get { return this.level; }
            set
            {
                if (this.level != value)
                {
                    this.level = value;
                    OnPropertyChanged("Level");
                }
            }
        }

        public bool HasHedge
        {
            get { return this.hasHedge; }
            set
            {
                if (this.hasHedge != value)
                {
                    this.hasHedge = value;
                    OnPropertyChanged("HasHedge");
                }
            }
        }

        public RunnerStatus Status
        {
            get { return this.status; }
            private set
            {
                if (this.status != value)
                {
                    this.status = value;
                    OnPropertyChanged("Status");
                }
            }
        }

        public double? BackOdd
        {
            get { return this.backOdd; }
            private set
            {
                if (this.backOdd != value)
                {
                    this.backOdd = value;
                    OnPropertyChanged("BackOdd");
                }
            }
        }

        public double? LayOdd
        {
            get { return this.layOdd; }
            private set
            {
                if (this.layOdd != value)
                {
                    this.layOdd = value;
                    OnPropertyChanged("LayOdd");
                }
            }
        }

        public double Wom
        {
            get { return this.wom; }
            private set
            {
                if (this.wom != value)
                {
                    this.wom = value;
                    OnPropertyChanged("Wom");
                }
            }
        }

        public double SessionProfit
        {
            get { return this.sessionProfit; }
            private set
            {
                if (this.sessionProfit != value)
                {
                    this.sessionProfit = value;
                    OnPropertyChanged("SessionProfit");
                }
            }
        }

        public double BetsStakeBack
        {
            get { return this.betsStakeBack; }
            private set
            {
                if (this.betsStakeBack != value)
                {
                    this.betsStakeBack = value;
                    OnPropertyChanged("BetsStakeBack");
                }
            }
        }

        public double BetsStakeLay
        {
            get { return this.betsStakeLay; }
            private set
            {
                if (this.betsStakeLay != value)
                {
                    this.betsStakeLay = value;
                    OnPropertyChanged("BetsStakeLay");
                }
            }
        }
        /// <summary>
        /// Applies one runner change. Rc holds the whole book, so a side it leaves out has no
        /// prices. The status comes from the runner definition when one is sent; prices count only
        /// while the runner is active and the market is not closed. Wom is the back side's share,
        /// in percent, of all the money offered.
        /// </summary>
        public void Refresh(Rc change, RunnerDefinition.StatusEnum? status, MarketStatus marketStatus)
        {
            if (status != null)
            {
                Status = (RunnerStatus)Enum.Parse(typeof(RunnerStatus), status.ToString());
            }
            bool priced = Status == RunnerStatus.ACTIVE && marketStatus != MarketStatus.CLOSED;
            List<List<double>> back = priced ? change.Atb : null;
            List<List<double>> lay = priced ? change.Atl : null;
            BackOdd = Tool.GetBestPrice(back, true);
            LayOdd = Tool.GetBestPrice(lay, false);

            Dictionary<double, double> backSizes = GetSizes(back);
            Dictionary<double, double> laySizes = GetSizes(lay);
            foreach (LadderInfo rung in this.ladderData.Values)
            {
                double size;
                rung.BackSize = backSizes.TryGetValue(rung.Odd, out size) ? size : 0;
                rung.LaySize = laySizes.TryGetValue(rung.Odd, out size) ? size : 0;
            }
            double backTotal = backSizes.Values.Sum();
            double layTotal = laySizes.Values.Sum();
            Wom = backTotal + layTotal > 0 ? backTotal / (backTotal + layTotal) * 100 : 0;
        }

        private static Dictionary<double, double> GetSizes(List<List<double>> book)
        {
            Dictionary<double, double> sizes = new Dictionary<double, double>();
            if (book != null)
            {
                foreach (List<double> level in book)
                {
                    if (level != null && level.Count > 1 && level[1] > 0)
                    {
                        sizes[level[0]] = level[1];
                    }
                }
            }
            return sizes;
        }

        /// <summary>
        /// Takes the matched BACK bets' average price and total stake first, then the LAY bets'
        /// (the caller holds the back totals in lay-named variables). SessionProfit is the position
        /// a cash-out hedges: back stake x average back price - lay stake x average lay price;
        /// positive is laid off, negative is backed. With showHedge on an odds market (isLine
        /// false) each rung's Hedge is the even result of hedging at its price: SessionProfit /
        /// price - back stake + lay stake. Line markets keep their own rung hedges.
        /// </summary>
        public void SetBetMatches(double averageBack, double stakeBack, double averageLay, double stakeLay, bool showHedge, bool isLine)
        {
            BetsStakeBack = stakeBack;
            BetsStakeLay = stakeLay;
            SessionProfit = stakeBack * averageBack - stakeLay * averageLay;
            if (!isLine)
            {
                HasHedge = showHedge && (stakeBack > 0 || stakeLay > 0);
                foreach (LadderInfo rung in this.ladderData.Values)
                {
                    rung.Hedge = HasHedge ? Math.Round(SessionProfit / rung.Odd - stakeBack + stakeLay, 2) : 0;
                }
            }
        }

        /// <summary>
        /// Sets the user's open stakes on each rung from the unmatched bets grouped by price; rungs
        /// missing from a side get 0.
        /// </summary>
        public void RefreshOpenStakes(Dictionary<double, UnmatchedData> back, Dictionary<double, UnmatchedData> lay)
        {
            foreach (LadderInfo rung in this.ladderData.Values)
            {
                UnmatchedData data;
                back.TryGetValue(rung.Odd, out data);
                rung.BackUnmatched = data != null ? data.Unmatched : 0;
                rung.IsBackPersist = data != null && data.IsPersist;
                lay.TryGetValue(rung.Odd, out data);
                rung.LayUnmatched = data != null ? data.Unmatched : 0;
                rung.IsLayPersist = data != null && data.IsPersist;
            }
        }
    }
}
