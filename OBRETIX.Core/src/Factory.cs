/*
 * Keeps one betting session's market cache, live price and order streams, and automated bet
 * handling in a single stateful object. Login builds the white-label client with this object's
 * socket callbacks, starts the sockets and arms five timers; Logout cancels the token and disarms
 * them. Price pushes update the light MarketInfo rows at once and are queued as bag items, which a
 * timer applies to the cached Market objects. A separate 200 ms pass recomputes overrounds,
 * hedges, stop losses, schedule bets and fill-or-kill cancels, then sends the orders it collects.
 * Order pushes and polled bet status rebuild unmatched bets, matched bets and per-runner profit.
 */
using OBRETIX.Core.TO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Reflection;
using OBRETIX.WhiteLabelApi;
using System.Windows;
using System.Windows.Data;
using System.Net;
using System.Threading;
using System.Globalization;
using OBRETIX.Core.TO.APIStatus;
using OBRETIX.Core.EvvoTroWCF;
using OBRETIX.BetfairAPI.TO;
using OBRETIX.Core.TO.SportsData;
using WT.BetfairSwagger.Model;
using System.IO;
using System.Windows.Media.Imaging;

namespace OBRETIX.Core
{
    /// <summary>
    /// Holds one session at a time. Each Login replaces the client and token source, while the
    /// market cache, filters and favourites persist across logins on the same instance. Work
    /// reaches it from System.Threading.Timer callbacks on pool threads, from the socket callbacks
    /// handed to the client, and from public callers. The shared maps are ConcurrentDictionary
    /// instances and the price bag is a ConcurrentQueue.
    /// </summary>
    public class Factory
    {
        /// <summary>
        /// Raised by RefreshTokenCallback, with this factory as the argument, when the periodic
        /// token refresh reports failure.
        /// </summary>
        public delegate void SessionLost(object myObject);
        public event SessionLost OnSessionLost;

        /// <summary>
        /// Static, so every Factory instance shares these two locks. _scheduleBets is registered
        /// for WPF collection synchronization of scheduleBets and is taken when RefreshMarketStream
        /// removes fired or closed schedule bets; _lockScores is registered for the scores
        /// collection.
        /// </summary>
        private static object _scheduleBets = new object();
        private static object _lockScores = new object();

        private Logger logger;
        /// <summary>
        /// Area XML loaded from the constructor argument and queried by the flag and country
        /// lookups through the iso2, countrycode and name attributes of area nodes. It is left
        /// empty when no XML is given, and then every lookup finds nothing and falls back to its
        /// default.
        /// </summary>
        private XmlDocument xmlFlags;

        /// <summary>
        /// Created anew by each Login with the socket callbacks wired in. It is null until then, so
        /// any method that calls it needs a prior Login.
        /// </summary>
        private WhiteLabelApi.Client whiteLabelClient;

        /// <summary>
        /// Created by the first ProcessLogin and reused afterwards, with only username and currency
        /// overwritten. The socket flags, balance and email are written into it by the socket
        /// handlers and CheckLicence.
        /// </summary>
        private BetfairUser user;
        private UserOptions options;

        /// <summary>
        /// Moment of construction. Bets placed earlier are not recorded for polling, match sounds
        /// apply only to bets placed after it, the cash-out sound only to markets starting after
        /// it, and it is handed to MarketInfo when changes are applied.
        /// </summary>
        private DateTime runDate;

        public double bfCommission;

        /// <summary>
        /// pt selects the Portuguese translation of menu titles and event type names; any other
        /// value selects English.
        /// </summary>
        private string locale;

        /// <summary>
        /// Full Market objects keyed by market id, filled by the GetMarket overloads and pruned
        /// once a minute by ClearCallback. The 200 ms pass, the bag timer and the order handlers
        /// all work on these instances.
        /// </summary>
        private ConcurrentDictionary<string, Market> allMarkets;
        /// <summary>
        /// Light MarketInfo rows produced by the latest GetMarkets call; each call empties and
        /// refills it, and MessagePricesReceived updates the rows found here.
        /// </summary>
        private ConcurrentDictionary<string, MarketInfo> markets;
        private ObservableCollection<EventType> listEventTypes;
        private Dictionary<string, string> matchIds;

        /// <summary>
        /// All five timers start disarmed and Login arms them. All but clearTimer are one-shot, and
        /// each callback re-arms its own timer after its work, so the next pass of a kind starts
        /// only after the previous one re-arms.
        /// </summary>
        private Timer clearTimer;
        private Timer refreshMarketStreamTimer;
        private Timer refreshBetsTimer;
        private Timer refreshTokenTimer;
        private Timer refreshBagTimer;

        /// <summary>
        /// Market ids, mapped to event ids, sent in the last light-row and full-market
        /// subscriptions. SubscribeMarkets resends a list when a current id is missing from its
        /// set.
        /// </summary>
        private ConcurrentDictionary<string, string> marketInfoIdsCall;
        private ConcurrentDictionary<string, string> marketFullIdsCall;

        private ObservableCollection<Market> lstAlertEvents;
        /// <summary>
        /// Shared cash-out settings object. Each Market built by GetMarket forwards PropertyChanged
        /// to it, and PlaceBet and CancelBets report failures through its ErrorBetfair and
        /// IsBetfairErrorsVisible.
        /// </summary>
        private CashOut cashOut;
        /// <summary>
        /// Counter for temporary bet ids. PlaceBet increments it with Interlocked, so concurrent
        /// placements get distinct ids 1, 2, 3 and so on for the life of the instance.
        /// </summary>
        private int betsCount;

        private List<MarketInfo> highlightMarkets;

        /// <summary>
        /// listEventTypesTemp mirrors every loaded event type as a favourite candidate, and
        /// favEventTypes holds the ones named in options.EventTypeFavorites, in that saved order.
        /// </summary>
        private readonly ObservableCollection<EventTypeFavorite> listEventTypesTemp;
        private readonly ObservableCollection<EventTypeFavorite> listEventTypesFavorites;
        private readonly ObservableCollection<EventTypeFavorite> favEventTypes;

        /// <summary>
        /// One Filter instance reused for every search: SearchMainMarkets rewrites its name and
        /// query and adds it to the user's filters at most once, and RemoveSearch takes it out.
        /// </summary>
        private readonly Filter searchFilter;

        /// <summary>
        /// True until ProcessLogin starts the sockets, and again after a failed login or Logout.
        /// While it is true the stream and bets timers only wait and retry, and the disconnection
        /// handlers return without reconnecting.
        /// </summary>
        private bool isLocked;
        private string appKey;
        private List<Sound> listSoundsTemp;
        private List<ShortcutKey> listShortcutTemp;
        private List<MarketInfo> tennisEventIds;
        private string vendorClientId;
        private DateTime? betsDate;
        public ServiceWT wtClient;

        private bool successLogin;
        private bool practiceModeExclusive;

        /// <summary>
        /// Bets waiting for a price trigger. RefreshMarketStream sends them when the price reaches
        /// their odd and drops them when their market closes; the WPF binding and those removals
        /// use the _scheduleBets lock.
        /// </summary>
        private List<Bet> scheduleBets;
        private string actualVersion;

        private bool traceMarkets;
        private bool traceOrders;

        private readonly ConcurrentDictionary<string, bool> subscribeMarketIds;
        /// <summary>
        /// Pending (market, change) pairs. Price pushes and replays of a stored snapshot are queued
        /// here and applied to the full Market by RefreshBagCallback in arrival order.
        /// </summary>
        private ConcurrentQueue<BagItem> bagItems;

        private readonly DateTime dateInitSoftware;
        /// <summary>
        /// Shared status object handed to the Markets and BetfairEvents built here;
        /// RefreshMarketStream records its pass durations in it under the key marketStream.
        /// </summary>
        private BetfairStatus betfairStatus;
        private List<BetfairAPI.TO.CurrencyRate> rates;

        /// <summary>
        /// Ids of markets opened through OpenMarket. It keeps a market from getting a second row in
        /// recentFilter, whose newest rows are inserted at the top.
        /// </summary>
        private HashSet<string> recentMarketIds;
        private Filter recentFilter;

        private int esaStatus;
        private bool forceLogout;

        private DateTime refreshRatesDate;

        /// <summary>
        /// Replaced by every Login and passed to the client; cancelled on Logout and on each failed
        /// step of ProcessLogin.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Stake limits read at login. PlaceBet rejects the whole batch when any stake is below
        /// MinBetSize or above MaxBetSize.
        /// </summary>
        private WhiteLabelApi.TO.MaxMinBetResponse maxMinBet;

        private ObservableCollection<Score> scores;

        /// <summary>
        /// Offer ids still to be polled by RefreshBets, mapped to the last status seen. PlaceBet
        /// adds them as PENDING after the bet delay and bet pushes add bets placed since runDate;
        /// RefreshBets drops them once nothing remains or they are cancelled or lapsed.
        /// </summary>
        private ConcurrentDictionary<long, string> fulltBetIds;
        /// <summary>
        /// Market id to the selection keys that had orders in the latest bet push for that market.
        /// MessageBetsReceived compares the next push against it to find selections whose orders
        /// have vanished.
        /// </summary>
        private ConcurrentDictionary<string, HashSet<string>> fulltBetMarketIds;

        /// <summary>
        /// Builds the empty session state without any network call. The timers are created disarmed
        /// and the session stays locked, so nothing runs until Login.
        /// </summary>
        public Factory(string locale, UserOptions options, string xmlFlags, string appKey)
        {
            // Code below and in later methods reads Application.Current for its dispatcher and
            // resource streams, so a WPF Application is created when the host has none;
            // constructing one sets Application.Current.
            if (Application.Current == null)
            {
                new Application();
            }
            this.locale = locale;
            logger = new Logger();

            this.xmlFlags = new XmlDocument();
            // LoadXml throws on malformed XML, so a bad argument fails construction; a null or
            // empty string leaves the document empty.
            if (!string.IsNullOrEmpty(xmlFlags))
            {
                this.xmlFlags.LoadXml(xmlFlags);
            }
            this.appKey = appKey;

            // Training mode is reset on the shared Mode.Instance whenever a factory is
            // constructed.
            Mode.Instance.IsTrainingMode = false;
            this.options = options;
            // A null options argument is replaced with defaults, so later code reads options
            // without null checks.
            if (this.options == null)
            {
                this.options = new UserOptions();
            }
            runDate = DateTime.Now;

            allMarkets = new ConcurrentDictionary<string, Market>();
            markets = new ConcurrentDictionary<string, MarketInfo>();
            listEventTypes = new ObservableCollection<EventType>();

            clearTimer = new Timer(ClearCallback, null, Timeout.Infinite, Timeout.Infinite);
            refreshMarketStreamTimer = new Timer(RefreshMarketStreamCallback, null, Timeout.Infinite, Timeout.Infinite);
            refreshBetsTimer = new Timer(RefreshBetsCallback, null, Timeout.Infinite, Timeout.Infinite);
            refreshTokenTimer = new Timer(RefreshTokenCallback, null, Timeout.Infinite, Timeout.Infinite);
            refreshBagTimer = new Timer(RefreshBagCallback, null, Timeout.Infinite, Timeout.Infinite);
            bagItems = new ConcurrentQueue<BagItem>();

            marketInfoIdsCall = new ConcurrentDictionary<string, string>();
            marketFullIdsCall = new ConcurrentDictionary<string, string>();

            lstAlertEvents = new ObservableCollection<Market>();
            // The initializer reads the UserOptions property, which already returns the options
            // set above, so the cash-out object starts from the same settings.
            cashOut = new CashOut(this.options.HasProfitLossPercentage, this.options.PercentageStake)
            {
                IsHighlightMarketsVisible = UserOptions.IsHighlightMarketsVisible,
                CashOutBuffer = UserOptions.CashOutBuffer,
                HasProfitLossPercentage = UserOptions.HasProfitLossPercentage
            };
            betsCount = 0;

            highlightMarkets = new List<MarketInfo>();
            listEventTypesTemp = new ObservableCollection<EventTypeFavorite>();
            listEventTypesFavorites = new ObservableCollection<EventTypeFavorite>();
            favEventTypes = new ObservableCollection<EventTypeFavorite>();

            // Starts empty under a Search event type with all markets visible; SearchMainMarkets
            // fills in its name and query.
            searchFilter = new Filter(string.Empty, new EventType("0", "Search"), null, string.Empty, 0, 1, 2, OddsVisibility.BACK_LAY, new MatchedRange(0, double.MaxValue), MarketVisibility.ALL_MARKETS, true, true, false, false);

            isLocked = true;
            listShortcutTemp = new List<ShortcutKey>();
            listSoundsTemp = new List<Sound>();
            tennisEventIds = new List<MarketInfo>();
            vendorClientId = string.Empty;
            betsDate = null;
            wtClient = new ServiceWT();

            successLogin = false;
            practiceModeExclusive = false;

            scheduleBets = new List<Bet>();

            actualVersion = string.Empty;

            traceMarkets = false;
            subscribeMarketIds = new ConcurrentDictionary<string, bool>();

            scores = new ObservableCollection<Score>();

            refreshRatesDate = DateTime.Now;

            // EnableCollectionSynchronization registers each lock with WPF so bindings can read
            // the collection while other threads change it. The call is queued on the dispatcher
            // and takes effect when the dispatcher processes it.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                BindingOperations.EnableCollectionSynchronization(scheduleBets, _scheduleBets);
                BindingOperations.EnableCollectionSynchronization(scores, _lockScores);
            }));

            dateInitSoftware = DateTime.Now;
            betfairStatus = new BetfairStatus();
            rates = new List<BetfairAPI.TO.CurrencyRate>();

            recentMarketIds = new HashSet<string>();
            // The Recent filter that OpenMarket fills; its rows also receive price pushes through
            // MessagePricesReceived.
            recentFilter = new Filter("Recent", new EventType("0", "Recent"), null, string.Empty, 0, 1, 2, OddsVisibility.BACK_LAY, new MatchedRange(0, double.MaxValue), MarketVisibility.ALL_MARKETS, true, false, false, false);

            esaStatus = 0;
            forceLogout = false;

            fulltBetIds = new ConcurrentDictionary<long, string>();
            fulltBetMarketIds = new ConcurrentDictionary<string, HashSet<string>>();
        }

        public BetfairUser BetfairUser => user;

        public UserOptions UserOptions
        {
            get
            {
                return options;
            }
            set
            {
                options = value;
            }
        }

        /// <summary>
        /// Returns the cached Market for the id or builds one from a catalogue fetch, marks it
        /// open, adds a Recent row the first time, and brings its prices up to date. A cached
        /// market with a stored snapshot is replayed through the bag; a new market, or one with no
        /// snapshot yet, triggers SubscribeMarkets. Any error is swallowed and the market found so
        /// far is returned, possibly null.
        /// </summary>
        public async Task<Market> OpenMarket(string marketId)
        {
            Market market = null;
            try
            {
                bool exists = allMarkets.ContainsKey(marketId);
                if (!exists)
                {
                    market = await GetMarket(marketId);
                }
                else
                {
                    market = allMarkets[marketId];
                }

                if (market != null)
                {
                    // The current profit-loss and cash-out settings are pushed onto the market and
                    // its selections on every open, so option changes made since the market was
                    // built take effect.
                    market.CashOutBuffer = UserOptions.CashOutBuffer;
                    market.HasProfitLossPercentage = UserOptions.HasProfitLossPercentage;
                    foreach (var sel in market.Selections)
                    {
                        sel.HasProfitLossPercentage = UserOptions.HasProfitLossPercentage;
                    }

                    market.IsOpen = true;

                    // The Recent row copies the market's fields and selections as they are now,
                    // with order 0, and goes to the top of the list.
                    if (!recentMarketIds.Contains(marketId))
                    {
                        var info = new MarketInfo(market.Id, market.EventTypeId, market.EventTypeName, market.EventId, market.EventName, market.Venue, market.CompetitionName, market.Name, market.StartDate, market.TotalMatched, market.CountryFlag, market.CountryCode, 0);
                        info.RaceType = market.RaceType;
                        foreach (var sel in market.Selections)
                        {
                            info.Selections.Add(new SelectionInfo(sel.Id, sel.Name, sel.Handicap, sel.Sort));
                        }
                        recentMarketIds.Add(marketId);
                        recentFilter.Markets.Insert(0, info);
                    }

                    if (!exists || market.LastMarketChange == null)
                    {
                        // Not awaited. For a newly built market the id is missing from the last
                        // full-market subscription, so SubscribeMarkets resends the list.
                        SubscribeMarkets().Forget();
                    }
                    else
                    {
                        // Replays the stored snapshot so the reopened view gets the market's
                        // current state without waiting for the next push.
                        bagItems.Enqueue(new BagItem(market, market.LastMarketChange));
                    }
                }
            }
            catch (Exception)
            {
            }
            return market;
        }
        
        public ObservableCollection<Market> LstAlertEvents
        {
            get
            {
                return lstAlertEvents;
            }
            set
            {
                lstAlertEvents = value;
            }
        }

        public Logger Logger => logger;

        public List<Sound> ListSoundsTemp
        {
            get
            {
                return listSoundsTemp;
            }
            set
            {
                listSoundsTemp = value;
            }
        }

        public List<ShortcutKey> ListShortcutTemp
        {
            get
            {
                return listShortcutTemp;
            }
            set
            {
                listShortcutTemp = value;
            }
        }

        public string VendorClientId => vendorClientId;

        public bool PracticeModeExclusive => practiceModeExclusive;

        public List<Bet> ScheduleBets => scheduleBets;

        public string ActualVersion
        {
            get
            {
                return actualVersion;
            }
            set
            {
                actualVersion = value;
            }
        }

        /// <summary>
        /// Empties a filter in place: each market row's conditions, then the alert events and the
        /// market rows. Errors are logged, not thrown.
        /// </summary>
        public void RemoveFilterMarkets(Filter filter)
        {
            try
            {
                foreach (var m in filter.Markets)
                {
                    m.Conditions.Clear();
                }
                filter.AlertEvents.Clear();
                filter.Markets.Clear();
            }
            catch (Exception ex)
            {
                logger.SetLog("RemoveFilterMarkets", 0, ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        public bool ForceLogout
        {
            get
            {
                return forceLogout;
            }
            set
            {
                forceLogout = value;
            }
        }

        private string GetResourceFlag(string countryCode)
        {
            string res = "Resources/world.png";
            XmlNodeList node = xmlFlags.SelectNodes(string.Format("areas/area/area[@iso2='{0}']", countryCode));
            if (node.Count > 0)
            {
                res = string.Format("Resources/{0}.png", node[0].Attributes["area_id"].Value);
            }
            return res;
        }

        /// <summary>
        /// Same lookup by iso2, returning the first matching area's name attribute, or
        /// International when none matches.
        /// </summary>
        private string GetCountryName(string countryCode)
        {
            string res = "International";
            XmlNodeList node = xmlFlags.SelectNodes(string.Format("areas/area/area[@iso2='{0}']", countryCode));
            if (node.Count > 0)
            {
                res = node[0].Attributes["name"].Value;
            }
            return res;
        }

        /// <summary>
        /// Matches the countrycode attribute instead of iso2. GetMenuItems uses it for direct
        /// children of menu id 1, passing the child's own id as the code.
        /// </summary>
        private string GetResourceCompetition(string countryCode)
        {
            string res = "Resources/world.png";
            XmlNodeList node = xmlFlags.SelectNodes(string.Format("areas/area/area[@countrycode='{0}']", countryCode));
            if (node.Count > 0)
            {
                res = string.Format("Resources/{0}.png", node[0].Attributes["area_id"].Value);
            }
            return res;
        }

        /// <summary>
        /// Tries nested area nodes first, then top-level area nodes. The name is quoted as an XPath
        /// string, e.g. Cote d'Ivoire as concat('Cote d', "'", 'Ivoire', '').
        /// </summary>
        public string GetResourceCompetitioSoccer(string countryName)
        {
            string res = "Resources/world.png";
            // A null countryName becomes concat('', ''), which only matches areas whose name is
            // empty, so world.png is kept unless such an area exists.
            string name = "concat('" + countryName?.Replace("'", "', \"'\", '") + "', '')";
            XmlNodeList node = xmlFlags.SelectNodes(string.Format("areas/area/area[@name={0}]", name));
            if (node.Count > 0)
            {
                res = string.Format("Resources/{0}.png", node[0].Attributes["area_id"].Value);
            }
            else
            {
                node = xmlFlags.SelectNodes(string.Format("areas/area[@name={0}]", name));
                if (node.Count > 0)
                {
                    res = string.Format("Resources/{0}.png", node[0].Attributes["area_id"].Value);
                }
            }
            return res;
        }

        /// <summary>
        /// Starts one WebClient download per selection that has an image URL and no image yet, and
        /// returns without waiting for them. Each completion decodes the bytes into a frozen
        /// BitmapImage and assigns it; a failed download throws from e.Result and is ignored, and
        /// the client is disposed in either case.
        /// </summary>
        private void GetBetfairRunnerImage(IEnumerable<Selection> selections)
        {
            try
            {
                foreach (var sel in selections.Where(l => !string.IsNullOrEmpty(l.ImageUrl) && l.JockeyImage == null))
                {
                    WebClient webClient = new WebClient();
                    webClient.DownloadDataCompleted += (sender, e) =>
                    {
                        try
                        {
                            byte[] bytes = e.Result;
                            BitmapImage logo = new BitmapImage();
                            using (var strmImg = new MemoryStream(bytes))
                            {
                                logo.BeginInit();
                                // OnLoad reads the whole stream during EndInit, so the
                                // MemoryStream can be disposed right after; Freeze makes the image
                                // usable from threads other than the one that built it.
                                logo.CacheOption = BitmapCacheOption.OnLoad;
                                logo.StreamSource = strmImg;
                                logo.EndInit();
                                logo.Freeze();
                            }
                            sel.JockeyImage = logo;

                        }
                        catch
                        {

                        }
                        finally
                        {
                            webClient.Dispose();
                        }
                    };

                    webClient.DownloadDataAsync(new Uri(sel.ImageUrl));
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("GetBetfairRunnerImage", 0, ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Assigns bundled images by runner number from the EvvotroWL assembly resources, e.g.
        /// Number 3 gives Resources/g3.png; numbers of 0 or less are skipped. A missing resource
        /// throws and ends the loop through the logged catch.
        /// </summary>
        private void GetGreyhoundImage(IEnumerable<Selection> selections)
        {
            try
            {
                foreach (var sel in selections.Where(l => l.Number > 0))
                {
                    var logo = new BitmapImage(new Uri(string.Format("pack://application:,,,/EvvotroWL;component/Resources/g{0}.png", sel.Number)));
                    sel.JockeyImage = logo;
                    logo.Freeze();
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("GetGreyhoundImage", 0, ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Same as GetGreyhoundImage with the ga prefix, e.g. Number 3 gives Resources/ga3.png; the
        /// GetMarket overloads choose it when the country code is AU.
        /// </summary>
        private void GetGreyhoundAUSImage(IEnumerable<Selection> selections)
        {
            try
            {
                foreach (var sel in selections.Where(l => l.Number > 0))
                {
                    var logo = new BitmapImage(new Uri(string.Format("pack://application:,,,/EvvotroWL;component/Resources/ga{0}.png", sel.Number)));
                    sel.JockeyImage = logo;
                    logo.Freeze();
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("GetGreyhoundAUSImage", 0, ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Builds a new sequence on every read, ordered by IntId and reflecting listEventTypes at
        /// the moment it is enumerated.
        /// </summary>
        public IEnumerable<EventType> EventTypes
        {
            get
            {
                return listEventTypes.OrderBy(l => l.IntId);
            }
        }

        public ObservableCollection<Score> Scores => scores;

        public CashOut CashOut => cashOut;

        public List<MarketInfo> HighlightMarkets => highlightMarkets;

        public ObservableCollection<EventTypeFavorite> ListEventTypesTemp => listEventTypesTemp;

        public ObservableCollection<EventTypeFavorite> ListEventTypesFavorites => listEventTypesFavorites;

        public ObservableCollection<EventTypeFavorite> FavEventTypes => favEventTypes;

        public Filter SearchFilter => searchFilter;

        public bool SuccessLogin => successLogin;

        public BetfairStatus BetfairStatus => betfairStatus;

        public int RecentMarketIdsCount => recentMarketIds.Count;

        public Filter RecentFilter => recentFilter;

        public ConcurrentDictionary<string, Market> AllMarkets => allMarkets;

        /// <summary>
        /// Runs every 60 s from login. Ids are collected first and removed afterwards. A market is
        /// dropped when it is closed, or when it has no matched or unmatched bets and is not open;
        /// dropped markets are disposed and removed from subscribeMarketIds and the full-market
        /// sent set.
        /// </summary>
        private void ClearCallback(object state)
        {
            DateTime start = DateTime.Now;
            try
            {
                List<string> keys = new List<string>();
                foreach (Market market in allMarkets.Values)
                {
                    if (market.Status == OBRETIX.BetfairAPI.TO.MarketStatus.CLOSED || (market.UnmatchedBets.Count == 0 && market.Bets.Count == 0 && !market.IsOpen))
                    {
                        keys.Add(market.Id);
                    }
                }
                foreach (string key in keys)
                {
                    Market oldMarket;
                    allMarkets.TryRemove(key, out oldMarket);
                    if (oldMarket != null)
                    {
                        oldMarket.Dispose();
                    }
                    subscribeMarketIds.TryRemove(key, out _);
                    marketFullIdsCall.TryRemove(key, out _);
                }

                logger.SetLog("clearData", DateTime.Now.Subtract(start).TotalMilliseconds);
            }
            catch (Exception ex)
            {
                logger.SetLog("clearData", 0, ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// While locked it only re-arms itself every 3 s. Once unlocked, RefreshMarketStream takes
        /// over the timer and re-arms it every 200 ms.
        /// </summary>
        private void RefreshMarketStreamCallback(object state)
        {
            if (allMarkets != null && !isLocked)
            {
                RefreshMarketStream();
            }
            else
            {
                refreshMarketStreamTimer.Change(3000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Same pattern for bet polling: 500 ms retries while locked, after which RefreshBets
        /// re-arms the timer every 3 s.
        /// </summary>
        private async void RefreshBetsCallback(object state)
        {
            if (allMarkets != null && !isLocked)
            {
                await RefreshBets();
            }
            else
            {
                refreshBetsTimer.Change(500, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Disarms itself while the refresh runs and re-arms two minutes ahead whatever the
        /// outcome. A false result raises OnSessionLost; an exception is swallowed and the next
        /// refresh is still scheduled.
        /// </summary>
        private async void RefreshTokenCallback(object state)
        {
            refreshTokenTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                var result = await whiteLabelClient.RefreshToken();
                if (!result)
                {
                    OnSessionLost(this);
                }
            }
            catch (Exception)
            {
            }
            refreshTokenTimer.Change(2 * 60 * 1000, Timeout.Infinite);
        }

        /// <summary>
        /// Drains the queue, applying each change to its cached Market in arrival order, then
        /// checks again after 100 ms. Items queued while draining are picked up by the same loop.
        /// </summary>
        private async void RefreshBagCallback(object state)
        {
            refreshBagTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                while (!bagItems.IsEmpty)
                {
                    BagItem item;
                    if (bagItems.TryDequeue(out item))
                    {
                        ProcessWhiteLabelMarketChangeCommand(item.Market, item.Change);
                    }
                }
            }
            catch (Exception)
            {
            }
            refreshBagTimer.Change(100, Timeout.Infinite);
        }

        /// <summary>
        /// Each call creates a new cancellation source and a client wired to this factory's socket
        /// callbacks. When the account needs validation the result is ACCOUNT_VALIDATION with the
        /// email in Error, and no socket is started. Exceptions are shown in a message box and
        /// returned as ERROR with their message.
        /// </summary>
        public async Task<LoginResult> Login(string username, string password, string site, string approvalId = "")
        {
            LoginResult loginResult = new LoginResult();
            cancellationTokenSource = new CancellationTokenSource();
            // The device-token dictionary is created if missing, and that same dictionary object
            // is handed to the client.
            options.DeviceTokens = options.DeviceTokens ?? new Dictionary<string, string>();
            whiteLabelClient = new Client(site, cancellationTokenSource.Token
                                            , MessagePricesReceived, DisconnectionPricesHappened
                                            , MessageBetsReceived, DisconnectionBetsHappened
                                            , MessageBalanceReceived, DisconnectionBalanceHappened
                                            , DisconnectionLadderHappened, options.DeviceTokens);
            try
            {
                var login = await whiteLabelClient.LoginAsync(username, password, approvalId, locale);
                if (login.ValidationRequired)
                {
                    loginResult.Status = LoginStatus.ACCOUNT_VALIDATION;
                    loginResult.Error = login.Email ?? string.Empty;
                    return loginResult;
                }
                loginResult = await ProcessLogin(username, login);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                loginResult.Status = LoginStatus.ERROR;
                loginResult.Error = ex.Message;
            }
            
            return loginResult;
        }

        /// <summary>
        /// Sockets start in a fixed order: prices and ladder, then bets, then balance. Any failure
        /// re-locks the session, stops the sockets already started, as Logout does, and returns
        /// that step's error, leaving the later sockets unstarted.
        /// </summary>
        public async Task<LoginResult> ProcessLogin(string username, WhiteLabelApi.TO.LoginResponse loginResponse)
        {
            LoginResult loginResult = new LoginResult();
            try
            {
                // The first login creates the user with a DateTime.MaxValue expiry; later logins
                // on this instance keep that object and only replace name and currency.
                if (user == null)
                {
                    user = new BetfairUser(username, loginResponse.Currency, 0, vendorClientId, DateTime.MaxValue, locale, "UK");
                }
                else
                {
                    user.Username = username;
                    user.Currency = loginResponse.Currency;
                }
                // Both socket flags read 1 before the sockets start; the disconnection handlers
                // set them back to 0.
                user.SocketPrices = 1;
                user.SocketBets = 1;

                // Unlocked before the sockets start, so a disconnection during startup goes to the
                // reconnect handlers instead of being ignored.
                isLocked = false;

                try
                {
                    await whiteLabelClient.StartPricesClientAsync();
                    await whiteLabelClient.StartLadderClientAsync();
                }
                catch
                {
                    isLocked = true;
                    cancellationTokenSource.Cancel(false);
                    loginResult.Status = LoginStatus.ERROR;
                    loginResult.Error = "EXCEPTION: FAIL START PRICES WS";
                    return loginResult;
                }

                try
                {
                    await whiteLabelClient.StartBetsClientAsync();
                }
                catch
                {
                    isLocked = true;
                    cancellationTokenSource.Cancel(false);
                    loginResult.Status = LoginStatus.ERROR;
                    loginResult.Error = "EXCEPTION: FAIL START BETS WS";
                    return loginResult;
                }

                try
                {
                    await whiteLabelClient.StartBalanceClientAsync();
                }
                catch
                {
                    isLocked = true;
                    cancellationTokenSource.Cancel(false);
                    loginResult.Status = LoginStatus.ERROR;
                    loginResult.Error = "EXCEPTION: FAIL START BALANCE WS";
                    return loginResult;
                }
                
                // GetEventTypes swallows its own errors and only sets successLogin, so a menu
                // failure does not fail the login; a failure reading the stake limits does,
                // through the outer catch.
                await GetEventTypes();
                maxMinBet = await whiteLabelClient.GetBetMaxMin();

                // clearTimer runs every 60 s after a first minute, the stream, bets and bag timers
                // fire at once and then re-arm themselves, and the token refresh first runs after
                // two minutes.
                clearTimer.Change(60000, 60000);
                refreshMarketStreamTimer.Change(0, Timeout.Infinite);
                refreshBetsTimer.Change(0, Timeout.Infinite);
                refreshTokenTimer.Change(2 * 60 * 1000, Timeout.Infinite);
                refreshBagTimer.Change(0, Timeout.Infinite);
                options.HasLoginSuccess = true;
                loginResult.Status = LoginStatus.OK;
            }
            catch (Exception)
            {
                isLocked = true;
                cancellationTokenSource.Cancel(false);
                loginResult.Status = LoginStatus.ERROR;
                loginResult.Error = "EXCEPTION: TRY AGAIN";
            }
            return loginResult;
        }

        /// <summary>
        /// Locks first so timer callbacks stop working and disconnection handlers stop
        /// reconnecting, then cancels the token, starts the client logout without waiting, and
        /// disarms the timers. Cached markets, filters and schedule bets are kept. Before any Login
        /// the token source is null, and the exception is logged after the flags have already been
        /// reset.
        /// </summary>
        public void Logout()
        {
            DateTime start = DateTime.Now;
            try
            {
                isLocked = true;
                successLogin = false;
                practiceModeExclusive = false;
                esaStatus = 0;

                cancellationTokenSource.Cancel(false);

                whiteLabelClient.Logout().Forget();

                clearTimer.Change(Timeout.Infinite, Timeout.Infinite);
                refreshMarketStreamTimer.Change(Timeout.Infinite, Timeout.Infinite);
                refreshBetsTimer.Change(Timeout.Infinite, Timeout.Infinite);
                refreshTokenTimer.Change(Timeout.Infinite, Timeout.Infinite);
                refreshBagTimer.Change(Timeout.Infinite, Timeout.Infinite);

                if (matchIds != null)
                {
                    matchIds.Clear();
                }

                logger.SetLog("logout", DateTime.Now.Subtract(start).TotalMilliseconds);
            }
            catch (Exception ex)
            {
                logger.SetLog("logout", DateTime.Now.Subtract(start).TotalMilliseconds, ex, "logout");
            }
        }

        /// <summary>
        /// Loads the top menu level. Ids 7 and tc-7 are left out and ids already present are
        /// skipped, so repeated logins add no duplicates. The event types are then mirrored into
        /// the favourite candidates, and the saved favourite ids are resolved in their saved order.
        /// successLogin ends true only if all of this succeeds.
        /// </summary>
        private async Task GetEventTypes()
        {
            DateTime start = DateTime.Now;
            try
            {
                var eventTypes = await whiteLabelClient.GetMenuItems(string.Empty, string.Empty, string.Empty);
                logger.SetLog("listEventTypes", DateTime.Now.Subtract(start).TotalMilliseconds);
                foreach (var eventType in eventTypes)
                {
                    if (!eventType.Id.Equals("7") && !eventType.Id.Equals("tc-7") && listEventTypes.Count(l => l.Id == eventType.Id) == 0)
                    {
                        listEventTypes.Add(new EventType(eventType.Id, locale == "pt" ? eventType.Translations.Pt : eventType.Translations.En));
                    }
                }

                foreach (EventType tp in listEventTypes)
                {
                    if (listEventTypesTemp.Count(l => l.Id == tp.Id) == 0)
                    {
                        EventTypeFavorite et = new EventTypeFavorite(tp.Id, tp.Name);
                        listEventTypesTemp.Add(et);
                    }
                }

                foreach (string id in options.EventTypeFavorites)
                {
                    EventTypeFavorite item = listEventTypesTemp.OrderBy(l => l.SelectedPosition).FirstOrDefault(l => l.Id == id);
                    if (item != null && favEventTypes.Count(l => l.Id == id) == 0)
                    {
                        favEventTypes.Add(item);
                    }
                }


                successLogin = true;
            }
            catch (Exception ex)
            {
                successLogin = false;
                logger.SetLog("listEventTypes", DateTime.Now.Subtract(start).TotalMilliseconds, ex, "GetEventTypes");
            }
        }

        /// <summary>
        /// Fills a sport node from the EVENT_TYPE level of the menu. IsLocked marks the node busy
        /// and is cleared even on failure, since errors are swallowed. Entries with no Type are
        /// dropped; RACE entries keep their arrival order, and the others are placed through
        /// AddByTitle.
        /// </summary>
        public async Task GetMenuItems(EventTypeFavorite menuItem)
        {
            menuItem.IsLocked = true;
            try
            {
                menuItem.Children.Clear();
                var eventTypes = await whiteLabelClient.GetMenuItems("EVENT_TYPE", menuItem.Id, "");
                if (eventTypes != null)
                {
                    foreach (var eventType in eventTypes.Where(l => l.Type != null))
                    {
                        string title = locale == "pt" ? eventType.Translations.Pt : eventType.Translations.En;
                        // Race titles get their start time unless the parent id starts with tc-,
                        // e.g. a RACE titled R1 starting 14:30 becomes 14:30 R1.
                        string itemTitle = eventType.Type == "RACE" && !menuItem.Id.StartsWith("tc-") ? $"{eventType.StartTime:HH:mm} {title}" : title;
                        var item = new TreeItem(this, eventType.Id, itemTitle.Trim(), eventType.Type, eventType.EventTypeId)
                        {
                            Level = menuItem.Level + 1
                        };
                        // Children sent with the entry are attached at once. An entry with none
                        // gets one placeholder child with id -100 and title ..., except MARKET
                        // entries, which stay leaves.
                        if (eventType.Children != null && eventType.Children.Count > 0)
                        {
                            foreach (var child in eventType.Children)
                            {
                                title = locale == "pt" ? child.Translations.Pt : child.Translations.En;
                                itemTitle = child.Type == "RACE" && !menuItem.Id.StartsWith("tc-") ? $"{child.StartTime:HH:mm} {title}" : title;
                                var childItem = new TreeItem(this, child.Id, itemTitle.Trim(), child.Type, child.EventTypeId);
                                if (child.Type == "RACE")
                                {
                                    item.Children.Add(childItem);
                                }
                                else
                                {
                                    item.AddByTitle(childItem);
                                }
                            }
                        }
                        else
                        {
                            if (item.Type != "MARKET")
                            {
                                item.Children.Add(new TreeItem(this, "-100", "...", "", ""));
                            }
                        }
                        if (eventType.Type == "RACE")
                        {
                            menuItem.Children.Add(item);
                        }
                        else
                        {
                            menuItem.AddByTitle(item);
                        }
                        // Only direct children get a flag: under menu id 1 the child's own id is
                        // looked up as a countrycode, elsewhere the event's ISO2 code is used,
                        // with GB when it has none.
                        if (item.Level == 1)
                        {
                            if (menuItem.Id == "1")
                            {
                                item.CountryFlag = GetResourceCompetition(item.Id);
                            }
                            else
                            {
                                item.CountryFlag = GetResourceFlag(eventType.CountryCode ?? "GB");
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            menuItem.IsLocked = false;
        }

        /// <summary>
        /// Same expansion for deeper nodes, querying by the node's type, id and event type id.
        /// Unlike the sport-level overload it sets no Level and no flags.
        /// </summary>
        public async Task GetMenuItems(TreeItem menuItem)
        {
            menuItem.IsLocked = true;
            try
            {
                menuItem.Children.Clear();
                var eventTypes = await whiteLabelClient.GetMenuItems(menuItem.Type, menuItem.Id, menuItem.EventTypeId);
                if (eventTypes != null)
                {
                    foreach (var eventType in eventTypes.Where(l => l.Type != null))
                    {
                        string title = locale == "pt" ? eventType.Translations.Pt : eventType.Translations.En;
                        string itemTitle = eventType.Type == "RACE" && !menuItem.Id.StartsWith("tc-") ? $"{eventType.StartTime:HH:mm} {title}" : title;
                        string type = eventType.Type;

                        var item = new TreeItem(this, eventType.Id, itemTitle.Trim(), type, eventType.EventTypeId);

                        if (eventType.Children != null && eventType.Children.Count > 0)
                        {
                            foreach (var child in eventType.Children)
                            {
                                title = locale == "pt" ? child.Translations.Pt : child.Translations.En;
                                itemTitle = child.Type == "RACE" && !menuItem.Id.StartsWith("tc-") ? $"{child.StartTime:HH:mm} {title}" : title;
                                var childItem = new TreeItem(this, child.Id, itemTitle.Trim(), child.Type, child.EventTypeId);
                                if (child.Type == "RACE")
                                {
                                    item.Children.Add(childItem);
                                }
                                else
                                {
                                    item.AddByTitle(childItem);
                                }
                            }
                        }
                        else
                        {
                            if (item.Type != "MARKET")
                            {
                                item.Children.Add(new TreeItem(this, "-100", "...", "", ""));
                            }
                        }
                        if (eventType.Type == "RACE")
                        {
                            menuItem.Children.Add(item);
                        }
                        else
                        {
                            menuItem.AddByTitle(item);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            menuItem.IsLocked = false;
        }

        /// <summary>
        /// Lists the node's entries as MARKET leaves titled by locale, with no Type filtering and
        /// no time prefix; the event type id is passed empty.
        /// </summary>
        public async Task GetMenuRaces(TreeItem menuItem)
        {
            menuItem.IsLocked = true;
            try
            {
                menuItem.Children.Clear();
                var eventTypes = await whiteLabelClient.GetMenuItems(menuItem.Type, menuItem.Id, "");
                if (eventTypes != null)
                {
                    foreach (var eventType in eventTypes)
                    {
                        var item = new TreeItem(this, eventType.Id, locale == "pt" ? eventType.Translations.Pt : eventType.Translations.En, true, "MARKET", null);
                        menuItem.Children.Add(item);
                    }
                }
            }
            catch (Exception)
            {
            }
            menuItem.IsLocked = false;
        }

        /// <summary>
        /// Lists an event's markets as MARKET leaves ordered by start time; an empty or failed
        /// response leaves the node empty.
        /// </summary>
        public async Task GetMenuMarkets(TreeItem menuItem)
        {
            menuItem.IsLocked = true;
            try
            {
                menuItem.Children.Clear();
                var markets = await whiteLabelClient.GetMarkets(menuItem.Id);
                if (markets != null && markets.MarketCatalogues != null)
                {
                    foreach (var market in markets.MarketCatalogues.OrderBy(l => l.MarketStartTime))
                    {
                        var item = new TreeItem(this, market.MarketId, market.MarketName, true, "MARKET", null);
                        menuItem.Children.Add(item);
                    }
                }
            }
            catch (Exception)
            {
            }
            menuItem.IsLocked = false;
        }

        /// <summary>
        /// Synchronises options.Filters with the given list by Name. Names not yet present are
        /// inserted at the front one at a time, so new filters A then B end up as B, A. Filters
        /// whose name is absent from the list, the search filter included, are emptied and removed.
        /// First and last flags are then set again by position.
        /// </summary>
        public void RefreshFilters(List<Filter> filters)
        {
            DateTime start = DateTime.Now;
            try
            {
                foreach (Filter filter in filters)
                {
                    if (options.Filters.Count(l => l.Name == filter.Name) == 0)
                    {
                        options.Filters.Insert(0, filter);
                    }
                }

                List<Filter> filtersRemoved = new List<Filter>();
                foreach (Filter filter in options.Filters)
                {
                    filter.IsFirstItem = false;
                    filter.IsLastItem = false;
                    if (filters.Count(l => l.Name == filter.Name) == 0)
                    {
                        filtersRemoved.Add(filter);
                    }
                }

                foreach (Filter filter in filtersRemoved)
                {
                    RemoveFilterMarkets(filter);
                    options.Filters.Remove(filter);

                }

                for (int i = 0; i < options.Filters.Count; i++)
                {
                    options.Filters[i].IsFirstItem = false;
                    options.Filters[i].IsLastItem = false;
                    if (i == 0)
                    {
                        options.Filters[i].IsFirstItem = true;
                    }
                    if (i == options.Filters.Count - 1)
                    {
                        options.Filters[i].IsLastItem = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("refreshFilters", DateTime.Now.Subtract(start).TotalMilliseconds, ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Stores numMarkets on the filter and appends returned rows whose ids it lacks; rows
        /// already held stay even when no longer returned. The matched minimum is rounded to an int
        /// for the volume threshold, e.g. 499.6 becomes 500.
        /// </summary>
        public async Task RefreshFilter(Filter filter, int numMarkets)
        {
            DateTime initDate = DateTime.Now;
            try
            {
                filter.NumMarkets = numMarkets;
                foreach (var e in await GetMarkets(filter.EventTypeId, filter.MarketType, filter.MarketVisibilityInt, Convert.ToInt32(filter.MatchedRange.Min), filter.IsSearchFilter, filter.SearchQuery, numMarkets, filter.VolumeOrder))
                {
                    if (filter.Markets.Count(l => l.Id == e.Id) == 0)
                    {
                        filter.Markets.Add(e);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("refreshFilter", DateTime.Now.Subtract(initDate).TotalMilliseconds, ex, MethodBase.GetCurrentMethod().Name);
            }
        }
        
        /// <summary>
        /// Rebuilds the shared markets map from one of three sources: a text search, the race list
        /// for event types 7 and 4339, or the catalogue for other types. Rows from the previous
        /// call are reused, keeping their live state and order; new rows take the next order
        /// number. A cached Market's stored snapshot is replayed into its row. Subscriptions are
        /// then updated and the rows filtered by volume and timing.
        /// </summary>
        public async Task<IEnumerable<MarketInfo>> GetMarkets(string eventTypeId, string marketType, int sort, int volume, bool isSearch, string searchQuery, int numMarkets, bool orderVolume = false)
        {
            // The snapshot is taken before clearing, so reused rows come from the previous call
            // and markets ends up holding only this call's results.
            var list = markets.ToDictionary(entry => entry.Key, entry => entry.Value);
            markets.Clear();
            try
            {
                if (isSearch)
                {
                    WhiteLabelApi.TO.SearchResponse searchMarkets = await whiteLabelClient.Search(searchQuery);
                    if (searchMarkets != null && searchMarkets.Content != null)
                    {
                        int order = 0;
                        foreach (var searchContent in searchMarkets.Content.Where(l => l.TopMarkets != null && l.TopMarkets.Count > 0))
                        {
                            // Only the first top market of each search hit is used, fetched one at
                            // a time; a market already added or below the volume is skipped.
                            MarketCatalogue market = await whiteLabelClient.GetMarket(searchContent.TopMarkets[0].MarketId);
                            if (market != null && !markets.ContainsKey(market.MarketId) && market.TotalMatched >= volume)
                            {
                                MarketInfo info;
                                if (!list.TryGetValue(market.MarketId, out info))
                                {
                                    order++;
                                    info = new MarketInfo(market.MarketId, market.EventType.Id, market.EventType.Name, market.Event.Id, market.Event.Name, market.Event.Venue, market.Competition != null ? market.Competition.Name : string.Empty, market.MarketName, market.MarketStartTime.ToLocalTime(), market.TotalMatched, GetResourceFlag(market.Event.CountryCode), market.Event.CountryCode, order);
                                    info.RaceType = market.Description.RaceType;
                                    info.HasBetfairTV = market.Event.HaveRadar;
                                    foreach (var runner in market.Runners)
                                    {
                                        info.Selections.Add(new SelectionInfo(runner.SelectionId, runner.RunnerName, runner.Handicap, runner.SortPriority));
                                    }
                                    // Sel1 to Sel3 hold the first three selection names, or empty
                                    // strings when there are fewer runners.
                                    info.Sel1 = info.Selections.Count > 0 ? info.Selections[0].Name : string.Empty;
                                    info.Sel2 = info.Selections.Count > 1 ? info.Selections[1].Name : string.Empty;
                                    info.Sel3 = info.Selections.Count > 2 ? info.Selections[2].Name : string.Empty;
                                }
                                markets.TryAdd(info.Id, info);
                                Market oldMarket;
                                // Replaying the cached Market's last change gives the row current
                                // prices before the next push arrives.
                                if (allMarkets.TryGetValue(info.Id, out oldMarket) && oldMarket.LastMarketChange != null)
                                {
                                    info.ProcessWhiteLabelMarketChangeCommand(oldMarket.LastMarketChange, runDate);
                                }
                            }
                        }
                    }
                }
                else if (eventTypeId == "7" || eventTypeId == "4339")
                {
                    List<WhiteLabelApi.TO.FulltRace> menuItems = await whiteLabelClient.GetRaces(eventTypeId);
                    if (menuItems != null)
                    {
                        int order = 0;
                        // Race markets are flattened across meetings, sorted by start time and cut
                        // to the earliest 20. No volume check is made here; the final filter
                        // applies it.
                        var raceMarkets = menuItems.Where(l => l.Events != null).SelectMany(l => l.Events).SelectMany(l => l.Markets).OrderBy(l => l.StartTime).Take(20);
                        foreach (var market in raceMarkets)
                        {
                            MarketInfo info;
                            if (!list.TryGetValue(market.Id, out info))
                            {
                                order++;
                                // GetMarketInfo does not catch, so one failed fetch ends the loop
                                // through the outer catch, and the rows added before it stay.
                                info = await GetMarketInfo(market.Id, order);
                                info.Sel1 = info.Selections.Count > 0 ? info.Selections[0].Name : string.Empty;
                                info.Sel2 = info.Selections.Count > 1 ? info.Selections[1].Name : string.Empty;
                                info.Sel3 = info.Selections.Count > 2 ? info.Selections[2].Name : string.Empty;
                            }
                            markets.TryAdd(info.Id, info);
                            Market oldMarket;
                            if (allMarkets.TryGetValue(info.Id, out oldMarket) && oldMarket.LastMarketChange != null)
                            {
                                info.ProcessWhiteLabelMarketChangeCommand(oldMarket.LastMarketChange, runDate);
                            }
                        }
                    }
                }
                else
                {
                    int order = 0;
                    var menuItems = await whiteLabelClient.GetCataloguesAsync(eventTypeId, numMarkets, orderVolume);
                    if (menuItems != null)
                    {
                        foreach (MarketCatalogue market in menuItems)
                        {
                            if (!markets.ContainsKey(market.MarketId) && market.TotalMatched >= volume)
                            {
                                MarketInfo info;
                                if (!list.TryGetValue(market.MarketId, out info))
                                {
                                    order++;
                                    info = new MarketInfo(market.MarketId, market.EventType.Id, market.EventType.Name, market.Event.Id, market.Event.Name, market.Event.Venue, market.Competition != null ? market.Competition.Name : string.Empty, market.MarketName, market.MarketStartTime.ToLocalTime(), market.TotalMatched, GetResourceFlag(market.Event.CountryCode), market.Event.CountryCode, order);
                                    info.RaceType = market.Description.RaceType;
                                    info.HasBetfairTV = market.Event.HaveRadar;
                                    foreach (var runner in market.Runners)
                                    {
                                        info.Selections.Add(new SelectionInfo(runner.SelectionId, runner.RunnerName, runner.Handicap, runner.SortPriority));
                                    }

                                    info.Sel1 = info.Selections.Count > 0 ? info.Selections[0].Name : string.Empty;
                                    info.Sel2 = info.Selections.Count > 1 ? info.Selections[1].Name : string.Empty;
                                    info.Sel3 = info.Selections.Count > 2 ? info.Selections[2].Name : string.Empty;
                                }
                                markets.TryAdd(info.Id, info);
                                Market oldMarket;
                                if (allMarkets.TryGetValue(info.Id, out oldMarket) && oldMarket.LastMarketChange != null)
                                {
                                    info.ProcessWhiteLabelMarketChangeCommand(oldMarket.LastMarketChange, runDate);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Placed after the try, so it runs even when fetching failed, and its own errors reach
            // the caller.
            await SubscribeMarkets();
            list.Clear();
            // A deferred query over the shared map, evaluated when the caller enumerates it. It
            // keeps rows with at least volume matched and, by sort, all of them (1), those not yet
            // started (2) or those already started (3); any other sort keeps none. E.g. with
            // volume 100, a row with 250 matched starting in an hour passes with sort 2 and fails
            // with sort 3.
            var res = markets.Values.Where(l =>
            {
                if (l.TotalMatched >= volume)
                {
                    if (sort == 1 ||
                            (sort == 2 && l.StartDate > DateTime.Now) ||
                            (sort == 3 && l.StartDate < DateTime.Now))
                    {
                        return true;
                    }
                }
                return false;
            }).OrderBy(l => l.Order);
            return res;
        }

        /// <summary>
        /// Lists an event's markets as EventType items carrying market type and event type id,
        /// ordered by start. startDate keeps only markets with that exact local start time, and
        /// DateTime.MinValue keeps all. On error the items gathered so far are returned after
        /// logging.
        /// </summary>
        public async Task<List<EventType>> GetSubMarkets(string eventId, DateTime startDate)
        {
            List<EventType> events = new List<EventType>();
            DateTime start = DateTime.Now;
            try
            {
                var markets = await whiteLabelClient.GetMarkets(eventId);
                if (markets != null && markets.MarketCatalogues != null)
                {
                    var menuItems = markets.MarketCatalogues;
                    logger.SetLog("listMarketCatalogue", DateTime.Now.Subtract(start).TotalMilliseconds);
                    foreach (MarketCatalogue market in menuItems.Where(l => l.MarketStartTime.ToLocalTime() == startDate || startDate == DateTime.MinValue).OrderBy(l => l.MarketStartTime))
                    {
                        var markItem = new EventType(market.MarketId, market.MarketName);
                        markItem.MarketType = market.Description.MarketType;
                        markItem.EventTypeId = market.EventType.Id;
                        events.Add(markItem);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("listMarketCatalogue", DateTime.Now.Subtract(start).TotalMilliseconds, ex, "getSubMarkets");
            }
            return events;
        }

        /// <summary>
        /// Builds an event view from the first market of the event, then adds the requested
        /// markets, building those not cached, which also adds them to the cache. Stored snapshots
        /// are replayed through the bag, and a live score for the event is attached when one
        /// exists. The first market is built even when it is not in marketIds. An empty response or
        /// any error gives null.
        /// </summary>
        public async Task<BetfairEvent> GetBetfairEvent(string eventId, DateTime startDate, List<string> marketIds)
        {
            BetfairEvent betfairEvent = null;
            DateTime start = DateTime.Now;
            try
            {
                var markets = await whiteLabelClient.GetMarkets(eventId);
                if (markets != null && markets.MarketCatalogues != null && markets.MarketCatalogues.Count > 0)
                {
                    var menuItems = markets.MarketCatalogues;
                    Market market;
                    if (!allMarkets.TryGetValue(menuItems.First().MarketId, out market))
                    {
                        market = GetMarket(menuItems.First());
                    }
                    betfairEvent = new BetfairEvent(market.EventId, market.EventName, market.EventTypeId, market.EventTypeName, market.CountryCode, market.Venue, market.CompetitionId, market.CompetitionName, market.StartDate, market.CountryFlag, betfairStatus);
                    foreach (MarketCatalogue catalogue in menuItems.Where(l => marketIds.Contains(l.MarketId)))
                    {
                        if (!allMarkets.TryGetValue(catalogue.MarketId, out market))
                        {
                            market = GetMarket(catalogue);
                        }
                        betfairEvent.AddMarket(market);
                        if (market.LastMarketChange != null)
                        {
                            bagItems.Enqueue(new BagItem(market, market.LastMarketChange));
                        }
                    }
                    betfairEvent.HasVideo = false;
                    betfairEvent.HasData = false;
                    // A score is attached only when the event has none yet.
                    if (betfairEvent.Score == null && scores.Any(l => l.EventId == betfairEvent.Id))
                    {
                        betfairEvent.Score = scores.FirstOrDefault(l => l.EventId == betfairEvent.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("listMarketCatalogue", DateTime.Now.Subtract(start).TotalMilliseconds, ex, "getBetfairEvent");
            }
            return betfairEvent;
        }

        /// <summary>
        /// Returns the requested markets of an event, cached or newly built, ordered by start time
        /// and optionally limited to one local start time; stored snapshots are replayed through
        /// the bag.
        /// </summary>
        public async Task<List<Market>> GetBetfairEventMarkets(string eventId, DateTime startDate, List<string> marketIds)
        {
            List<Market> refreshMarkets = new List<Market>();
            DateTime start = DateTime.Now;
            try
            {
                var markets = await whiteLabelClient.GetMarkets(eventId);
                if (markets != null && markets.MarketCatalogues != null)
                {
                    var menuItems = markets.MarketCatalogues;
                    logger.SetLog("listMarketCatalogue", DateTime.Now.Subtract(start).TotalMilliseconds);
                    Market market;
                    foreach (MarketCatalogue catalogue in menuItems.Where(l => marketIds.Contains(l.MarketId) && (startDate == DateTime.MinValue || l.MarketStartTime.ToLocalTime() == startDate)).OrderBy(l => l.MarketStartTime))
                    {
                        if (!allMarkets.TryGetValue(catalogue.MarketId, out market))
                        {
                            market = GetMarket(catalogue);
                        }
                        refreshMarkets.Add(market);
                        if (market.LastMarketChange != null)
                        {
                            bagItems.Enqueue(new BagItem(market, market.LastMarketChange));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("listMarketCatalogue", DateTime.Now.Subtract(start).TotalMilliseconds, ex, "getBetfairEvent");
            }
            return refreshMarkets;
        }

        /// <summary>
        /// Search hits grouped by sport in the order found, each event with its top markets as
        /// leaves. A non-empty eventType keeps that sport only. Errors give an empty list.
        /// </summary>
        public async Task<List<EventTypeFavorite>> SearchMarkets(string textQuery, string eventType)
        {
            List<EventTypeFavorite> results = new List<EventTypeFavorite>();
            try
            {
                var response = await whiteLabelClient.Search(textQuery);
                if (response != null && response.Content != null)
                {
                    foreach (var content in response.Content.Where(l => string.IsNullOrEmpty(eventType) || l.EventTypeId == eventType))
                    {
                        EventTypeFavorite sport = results.FirstOrDefault(l => l.Id == content.EventTypeId);
                        if (sport == null)
                        {
                            sport = new EventTypeFavorite(content.EventTypeId, content.SportName);
                            results.Add(sport);
                        }
                        var item = new TreeItem(this, content.EventId, content.Name, content.IsRace ? "RACE" : "EVENT", content.EventTypeId)
                        {
                            Level = sport.Level + 1
                        };
                        if (content.TopMarkets != null)
                        {
                            foreach (var market in content.TopMarkets.OrderBy(l => l.MarketStartTime))
                            {
                                item.Children.Add(new TreeItem(this, market.MarketId, market.MarketName, true, "MARKET", null));
                            }
                        }
                        sport.Children.Add(item);
                    }
                }
            }
            catch (Exception)
            {
                results.Clear();
            }
            return results;
        }

        private List<MarketItem> GetSearchTree(SearchTypeEnum type, List<MarketCatalogue> searchMarkets, string id)
        {
            List<MarketItem> list = new List<MarketItem>();
            return list;
        }

        /// <summary>
        /// Points the shared search filter at a query, naming it in quotes, e.g. abc becomes 'abc'.
        /// It is appended only when no search filter is in the list; later searches just rename the
        /// instance already there. Appended after ordinary filters, it takes the last flag from the
        /// last of them; appended alone, it is also first.
        /// </summary>
        public void SearchMainMarkets(string textQuery)
        {
            searchFilter.Name = string.Format("'{0}'", textQuery);
            searchFilter.IsSearchFilter = true;
            searchFilter.SearchQuery = textQuery;
            searchFilter.IsLastItem = true;
            if (options.Filters.Count(l => l.IsSearchFilter) == 0)
            {
                if (options.Filters.Count(l => !l.IsSearchFilter) > 0)
                {
                    options.Filters.LastOrDefault(l => !l.IsSearchFilter).IsLastItem = false;
                    searchFilter.IsFirstItem = false;
                }
                else
                {
                    searchFilter.IsFirstItem = true;
                }
                options.Filters.Add(searchFilter);
            }
        }

        /// <summary>
        /// Removes the search filter and gives the last-item flag back to the last ordinary filter.
        /// </summary>
        public void RemoveSearch()
        {
            options.Filters.Remove(searchFilter);
            if (options.Filters.Count(l => !l.IsSearchFilter) > 0)
            {
                options.Filters.LastOrDefault(l => !l.IsSearchFilter).IsLastItem = true;
            }
        }

        /// <summary>
        /// Drops closed rows from the Recent filter, iterating a copy so the collection can be
        /// changed. Their ids stay in recentMarketIds, so reopening such a market adds no new row.
        /// </summary>
        public void RefreshRecentMarkets()
        {
            try
            {
                if (recentFilter.Markets.Count > 0)
                {
                    foreach (var info in recentFilter.Markets.ToList())
                    {
                        if (info.Status == MarketStatus.CLOSED)
                        {
                            recentFilter.Markets.Remove(info);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("RefreshRecentMarkets", 0, ex, "RefreshRecentMarkets");
            }
        }

        /// <summary>
        /// Fetches a catalogue, builds a Market from it, registers it in the cache and wires it to
        /// cashOut. Commission becomes the kept fraction, e.g. 5 gives (100 - 5) / 100 = 0.95.
        /// Runners are merged by id and handicap, so existing selections are updated rather than
        /// duplicated. An error after construction returns the market as far as it was set up; an
        /// error before gives null.
        /// </summary>
        private async Task<Market> GetMarket(string marketId)
        {
            Market market = null;
            DateTime start = DateTime.Now;
            try
            {
                var catalogue = await whiteLabelClient.GetMarket(marketId);
                market = new Market(catalogue.MarketId, catalogue.EventType.Id, catalogue.EventType.Name, catalogue.Event.Id, catalogue.Event.Name, catalogue.Event.CountryCode, catalogue.Event.Venue, catalogue.Competition != null ? catalogue.Competition.Id : string.Empty, catalogue.Competition != null ? catalogue.Competition.Name : string.Empty, catalogue.MarketName, catalogue.Description.MarketTime.ToLocalTime(), false, catalogue.TotalMatched, true, GetResourceFlag(catalogue.Event.CountryCode), catalogue.Description.MarketType, options.Options, betfairStatus, options.HasProfitLossPercentage, options.PercentageStake);
                allMarkets.GetOrAdd(market.Id, market);
                market.PropertyChanged += cashOut.MarketChanged;
                market.BFCommission = (100d - catalogue.Commission) / 100;
                market.TotalMatched = catalogue.TotalMatched;
                market.IsGoingLive = catalogue.Description.IsTurnInPlayEnabled;
                market.Description = catalogue.Description;
                market.CashOutBuffer = UserOptions.CashOutBuffer;
                market.HasProfitLossPercentage = UserOptions.HasProfitLossPercentage;
                market.IsOpen = true;
                market.RaceType = catalogue.Description.RaceType;
                market.HasVideo = catalogue.Event.HaveRadar;

                foreach (var runner in catalogue.Runners)
                {
                    Selection sel = market.Selections.FirstOrDefault(l => l.Id == runner.SelectionId && l.Handicap == runner.Handicap);
                    if (sel == null)
                    {
                        sel = new Selection(runner.SelectionId, runner.RunnerName, runner.Handicap, runner.Metadata, runner.SortPriority, options.InnerPrice, options.MidlePrice, options.OuterPrice, options.Options, market.BFCommission, market.IsLine ? market.Description.LineRangeInfo : null, options.HasProfitLossPercentage, options.PercentageStake);
                        market.AddSelection(sel);
                    }
                    sel.Handicap = runner.Handicap;
                    sel.Metadata = runner.Metadata;
                    sel.Sort = runner.SortPriority;
                }
                // Event type 7 downloads runner images; 4339 uses bundled images, the ga set for
                // country code AU and the g set otherwise.
                if (market.EventTypeId == "7")
                {
                    GetBetfairRunnerImage(market.Selections);
                }
                else if (market.EventTypeId == "4339" && market.CountryCode.Equals("AU"))
                {
                    GetGreyhoundAUSImage(market.Selections);
                }
                else if (market.EventTypeId == "4339")
                {
                    GetGreyhoundImage(market.Selections);
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("listMarketCatalogue", DateTime.Now.Subtract(start).TotalMilliseconds, ex, "GetMarket");
            }
            return market;
        }

        /// <summary>
        /// Same build as the string overload from a catalogue already in hand, without a fetch.
        /// </summary>
        private Market GetMarket(MarketCatalogue marketCatalogue)
        {
            Market market = null;
            DateTime start = DateTime.Now;
            try
            {
                market = new Market(marketCatalogue.MarketId, marketCatalogue.EventType.Id, marketCatalogue.EventType.Name, marketCatalogue.Event.Id, marketCatalogue.Event.Name, marketCatalogue.Event.CountryCode, marketCatalogue.Event.Venue, marketCatalogue.Competition != null ? marketCatalogue.Competition.Id : string.Empty, marketCatalogue.Competition != null ? marketCatalogue.Competition.Name : string.Empty, marketCatalogue.MarketName, marketCatalogue.Description.MarketTime.ToLocalTime(), false, marketCatalogue.TotalMatched, true, GetResourceFlag(marketCatalogue.Event.CountryCode), marketCatalogue.Description.MarketType, options.Options, betfairStatus, options.HasProfitLossPercentage, options.PercentageStake);
                allMarkets.GetOrAdd(market.Id, market);
                market.PropertyChanged += cashOut.MarketChanged;
                market.BFCommission = (100d - marketCatalogue.Commission) / 100;
                market.TotalMatched = marketCatalogue.TotalMatched;
                market.IsGoingLive = marketCatalogue.Description.IsTurnInPlayEnabled;
                market.Description = marketCatalogue.Description;
                market.CashOutBuffer = UserOptions.CashOutBuffer;
                market.HasProfitLossPercentage = UserOptions.HasProfitLossPercentage;
                market.RaceType = marketCatalogue.Description.RaceType;
                market.HasVideo = marketCatalogue.Event.HaveRadar;
                market.IsOpen = true;
                foreach (var runner in marketCatalogue.Runners)
                {
                    Selection sel = market.Selections.FirstOrDefault(l => l.Id == runner.SelectionId && l.Handicap == runner.Handicap);
                    if (sel == null)
                    {
                        sel = new Selection(runner.SelectionId, runner.RunnerName, runner.Handicap, runner.Metadata, runner.SortPriority, options.InnerPrice, options.MidlePrice, options.OuterPrice, options.Options, market.BFCommission, market.IsLine ? market.Description.LineRangeInfo : null, options.HasProfitLossPercentage, options.PercentageStake);
                        market.AddSelection(sel);
                    }
                    sel.Handicap = runner.Handicap;
                    sel.Metadata = runner.Metadata;
                    sel.Sort = runner.SortPriority;
                }
                if (market.EventTypeId == "7")
                {
                    GetBetfairRunnerImage(market.Selections);
                }
                else if (market.EventTypeId == "4339" && market.CountryCode.Equals("AU"))
                {
                    GetGreyhoundAUSImage(market.Selections);
                }
                else if (market.EventTypeId == "4339")
                {
                    GetGreyhoundImage(market.Selections);
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("listMarketCatalogue", DateTime.Now.Subtract(start).TotalMilliseconds, ex, "GetMarket");
            }
            return market;
        }

        /// <summary>
        /// Builds a light row from a fresh catalogue fetch. It has no catch, so fetch or mapping
        /// errors reach the caller.
        /// </summary>
        public async Task<MarketInfo> GetMarketInfo(string id, int order = 0)
        {
            var catalogue = await whiteLabelClient.GetMarket(id);
            MarketInfo info = new MarketInfo(catalogue.MarketId, catalogue.EventType.Id, catalogue.EventType.Name, catalogue.Event.Id, catalogue.Event.Name, catalogue.Event.Venue, catalogue.Competition != null ? catalogue.Competition.Name : string.Empty, catalogue.MarketName, catalogue.MarketStartTime.ToLocalTime(), catalogue.TotalMatched, GetResourceFlag(catalogue.Event.CountryCode), catalogue.Event.CountryCode, order);
            info.RaceType = catalogue.Description.RaceType;
            info.HasBetfairTV = catalogue.Event.HaveRadar;
            foreach (var runner in catalogue.Runners)
            {
                info.Selections.Add(new SelectionInfo(runner.SelectionId, runner.RunnerName, runner.Handicap, runner.SortPriority));
            }

            return info;
        }

        /// <summary>
        /// The 200 ms pass over every cached market. It disarms its timer, handles each market in
        /// turn, then re-arms for 200 ms even after an error. Per market it may play the going-live
        /// sound, recompute overrounds and training-mode profits, run CheckHedge, collect
        /// fill-or-kill cancels, update the race bar and bet ages, move and fire stop losses, fire
        /// schedule bets and attach scores.
        /// </summary>
        private void RefreshMarketStream()
        {
            refreshMarketStreamTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                DateTime startDate = DateTime.Now;

                // Ensures the status entry in which each pass's duration is recorded against the
                // 200 ms target.
                if (!betfairStatus.CoreStatus.ContainsKey("marketStream"))
                {
                    betfairStatus.CoreStatus.TryAdd("marketStream", new CoreStatus("marketStream"));
                }

                foreach (var market in allMarkets.Values)
                {
                    List<Bet> bets = new List<Bet>();
                    List<Bet> cancelBets = new List<Bet>();

                    #region Market going live

                    // sound.Seconds is used as minutes here: the sound plays once per market from
                    // Seconds minutes before BFDate until Seconds - 0.25 minutes after it, e.g.
                    // Seconds 2 and BFDate 15:00 give 14:58 to 15:01:45. IsSoundOn keeps it from
                    // repeating.
                    if (options.AllowSounds && market.HasBetfairState && !market.IsInPlay && !market.IsSoundOn && market.IsOpen)
                    {
                        Sound sound = UserOptions.Sounds.FirstOrDefault(l => l.IsActive && l.Rule == SoundRule.MARKET_GOING_LIVE);
                        if (sound != null)
                        {
                            if (DateTime.Now.AddMinutes(sound.Seconds) >= market.BFDate && DateTime.Now <= market.BFDate.AddMinutes(sound.Seconds - .25))
                            {
                                if (sound.IsCustom)
                                {
                                    System.Media.SoundPlayer player = new System.Media.SoundPlayer(sound.PathCustom);
                                    player.Play();
                                }
                                else
                                {
                                    System.Media.SoundPlayer player = new System.Media.SoundPlayer(Application.GetResourceStream(new Uri(sound.Path, UriKind.RelativeOrAbsolute)).Stream);
                                    player.Play();
                                }
                                market.IsSoundOn = true;
                            }
                        }
                    }

                    #endregion

                    #region Refresh prices

                    if (market.Selections != null && market.Selections.Count > 0)
                    {
                        // Overround is the sum of 1 / price over active runners, with a missing
                        // price counting 1, e.g. backs of 2.0 and 4.0 give 0.5 + 0.25 = 0.75.
                        double backOverround = 0;
                        double layOverround = 0;
                        foreach (var sel in market.Selections)
                        {
                            if (sel.Status == RunnerStatus.ACTIVE)
                            {
                                backOverround += 1 / sel.BackOdd ?? 1;
                                layOverround += 1 / sel.LayOdd ?? 1;
                            }
                            // For event type 7, before the off HorseRefIndex tracks the lay
                            // price's ladder index, using 1000 when there is no lay; in play
                            // HorseMinIndex keeps the smallest index seen.
                            if (market.EventTypeId == "7")
                            {
                                if (!market.IsInPlay)
                                {
                                    sel.HorseRefIndex = Tool.GetOddIndex(sel.LayOdd ?? 1000);
                                }
                                else
                                {
                                    if (sel.LayOdd != null)
                                    {
                                        int imin = Tool.GetOddIndex((double)sel.LayOdd);
                                        sel.HorseMinIndex = sel.HorseMinIndex > imin ? imin : sel.HorseMinIndex;
                                    }
                                }
                            }
                            // AvgWom holds the last five Wom readings: at five the oldest is
                            // dropped before the new one is added.
                            if (sel.AvgWom.Count == 5)
                            {
                                sel.AvgWom.RemoveAt(0);
                            }
                            sel.AvgWom.Add(sel.Wom);
                        }

                        market.BackOverround = backOverround;
                        market.LayOverround = layOverround;

                        // In training mode profits come from local bets rather than order pushes,
                        // using the same rebuild as ProcessWhiteLabelOrdersChangeCommand; line
                        // markets take their best and worst ladder hedge.
                        if (Mode.Instance.IsTrainingMode)
                        {
                            if (!market.IsLine)
                            {
                                foreach (Selection selb in market.Selections)
                                {
                                    selb.ProfitAux = 0;
                                    selb.ProfitIfLoseAux = 0;
                                }
                                // Back bets are grouped by odd in ascending order to feed
                                // averageLay and totalLay, e.g. 10 at 2.0, 5 at 2.0 and 10 at 3.0
                                // give (2 x 15 + 3 x 10) / 25 = 2.4 over 25. A back of 10 at 3.0
                                // adds 20 to this runner's ProfitAux, takes 10 off its
                                // ProfitIfLoseAux and, with one winner, takes 10 off each other
                                // runner's ProfitAux.
                                foreach (Selection sel in market.Selections.Where(l => l.Status == RunnerStatus.ACTIVE))
                                {
                                    double layOdd = 0;
                                    double layStake = 0;

                                    double backOdd = 0;
                                    double backStake = 0;

                                    double oddPrice = 0;
                                    double oddStake = 0;
                                    foreach (Bet bk in market.Bets.Where(l => l.SelectionId == sel.Id && l.Handicap == sel.Handicap && l.Side == Side.BACK).OrderBy(l => l.Odd))
                                    {
                                        if (oddPrice != bk.Odd)
                                        {
                                            if (oddPrice != 0)
                                            {
                                                layOdd += oddPrice * oddStake;
                                                layStake += oddStake;
                                            }
                                            oddPrice = bk.Odd;
                                            oddStake = 0;
                                        }
                                        oddStake += bk.Stake;

                                        sel.ProfitAux += bk.Stake * (bk.Odd - 1);
                                        sel.ProfitIfLoseAux -= bk.Stake;
                                        if (market.NumberWinners == 1)
                                        {
                                            foreach (Selection seld in market.Selections.Where(l => l.Id != sel.Id))
                                            {
                                                seld.ProfitAux -= bk.Stake;
                                            }
                                        }
                                    }

                                    // Adds the last odd group, which the loop only adds when the
                                    // price changes.
                                    layOdd += oddPrice * oddStake;
                                    layStake += oddStake;
                                    double averageLay = layStake == 0 ? 0 : layOdd / layStake;
                                    double totalLay = layStake;

                                    layOdd = 0;
                                    layStake = 0;

                                    oddPrice = 0;
                                    oddStake = 0;
                                    // Lay bets mirror this into averageBack and totalBack: a lay
                                    // of 10 at 4.0 takes 30 off this runner's ProfitAux, adds 10
                                    // to its ProfitIfLoseAux and, with one winner, adds 10 to each
                                    // other runner.
                                    foreach (Bet bk in market.Bets.Where(l => l.SelectionId == sel.Id && l.Handicap == sel.Handicap && l.Side == Side.LAY).OrderBy(l => l.Odd))
                                    {
                                        if (oddPrice != bk.Odd)
                                        {
                                            if (oddPrice != 0)
                                            {
                                                backOdd += oddPrice * oddStake;
                                                backStake += oddStake;
                                            }
                                            oddPrice = bk.Odd;
                                            oddStake = 0;
                                        }
                                        oddStake += bk.Stake;

                                        sel.ProfitAux -= bk.Stake * (bk.Odd - 1);
                                        sel.ProfitIfLoseAux += bk.Stake;
                                        if (market.NumberWinners == 1)
                                        {
                                            foreach (Selection seld in market.Selections.Where(l => l.Id != sel.Id))
                                            {
                                                seld.ProfitAux += bk.Stake;
                                            }
                                        }
                                    }

                                    backOdd += oddPrice * oddStake;
                                    backStake += oddStake;
                                    double averageBack = backStake == 0 ? 0 : backOdd / backStake;
                                    double totalBack = backStake;

                                    sel.SetBetMatches(averageLay, totalLay, averageBack, totalBack, options.ShowHedge, false);
                                }

                                // Each runner's loop also changes the other runners' ProfitAux, so
                                // totals are complete only after all runners; Profit is copied at
                                // the end so bindings see finished values.
                                foreach (Selection selb in market.Selections)
                                {
                                    selb.Profit = selb.ProfitAux;
                                    selb.ProfitIfLose = selb.ProfitIfLoseAux;
                                }
                            }
                            else
                            {
                                foreach (Selection sel in market.Selections)
                                {
                                    sel.Profit = sel.LadderData.Values.Max(l => l.Hedge);
                                    sel.ProfitIfLose = sel.LadderData.Values.Min(l => l.Hedge);
                                }
                            }
                        }
                    }

                    #endregion

                    #region Refresh Hedge

                    // Hedge figures are refreshed only for odds-type markets.
                    if (market.IsMarketTypeOdds)
                    {
                        CheckHedge(market);
                    }

                    #endregion

                    #region Fill or kill

                    // Unmatched non-hedge bets older than FillOrKill seconds are cancelled, e.g.
                    // with 10 a bet placed at 12:00:00 is cancelled on the first pass after
                    // 12:00:10.
                    if (options.Options.HasFillOrKill)
                    {
                        foreach (var o in market.UnmatchedBets.Where(l => !l.IsHedge))
                        {
                            if (DateTime.Now > o.PlacedDate.AddSeconds(options.Options.FillOrKill))
                            {
                                cancelBets.Add(o);
                            }
                        }
                    }

                    #endregion

                    #region Refresh Horse race progress bar and NonRunner sound

                    // Race bar for event type 7: before the off it shows the full duration; in
                    // play, progress is the elapsed part of HorseLiveMax counted towards
                    // HorseBarEnd, END once that has passed, and N.D. when no duration is known.
                    if (market.EventTypeId == "7")
                    {
                        if (!market.IsInPlay)
                        {
                            market.HorseBarProgress = 0;
                            market.HorseBarText = string.Format("{0}' {1}.000 min", market.HorseLiveMax / 60000, (market.HorseLiveMax % 60000 / 1000).ToString("00"));
                        }
                        else if (market.HorseLiveMax > 0)
                        {
                            TimeSpan diff = market.HorseBarEnd.Subtract(DateTime.Now);
                            if (diff.TotalMilliseconds > 0)
                            {
                                market.HorseBarProgress = market.HorseLiveMax - (int)diff.TotalMilliseconds;
                                market.HorseBarText = string.Format("{0}' {1}.{2} min", diff.Minutes, diff.Seconds.ToString("00"), diff.Milliseconds.ToString("000"));

                                if (UserOptions.AllowSounds && !market.HasSounded && market.IsOpen)
                                {
                                    Sound sound = UserOptions.Sounds.FirstOrDefault(l => l.IsActive && l.Rule == SoundRule.HORSE_RACING_STATUS);
                                    // The status sound fires once when the remaining time falls
                                    // below (100 - Seconds) percent of the duration, e.g. Seconds
                                    // 20 and a 100000 ms duration fire with under 80000 ms left.
                                    if ((sound != null) && (((100 - sound.Seconds) / 100d) * market.HorseLiveMax > (int)diff.TotalMilliseconds))
                                    {
                                        if (sound.IsCustom)
                                        {
                                            System.Media.SoundPlayer player = new System.Media.SoundPlayer(sound.PathCustom);
                                            player.Play();
                                        }
                                        else
                                        {
                                            System.Media.SoundPlayer player = new System.Media.SoundPlayer(Application.GetResourceStream(new Uri(sound.Path, UriKind.RelativeOrAbsolute)).Stream);
                                            player.Play();
                                        }
                                        market.HasSounded = true;
                                    }
                                }

                            }
                            else
                            {
                                market.HorseBarProgress = market.HorseLiveMax;
                                market.HorseBarText = "END";
                            }
                        }
                        else
                        {
                            market.HorseBarProgress = 0;
                            market.HorseBarText = "N.D.";
                        }
                    }

                    #endregion

                    #region Refresh Time in betting window

                    // Age text rounds to whole units: 30.6 minutes gives 31m, and from one hour on
                    // hours are shown, e.g. 89 minutes gives 1h.
                    foreach (var bet in market.Bets)
                    {
                        TimeSpan diff = DateTime.Now.Subtract(bet.PlacedDate);
                        bet.PlacedDateText = diff.TotalHours >= 1 ? Convert.ToInt32(diff.TotalHours).ToString() + "h" : Convert.ToInt32(diff.TotalMinutes).ToString() + "m";
                    }

                    #endregion

                    #region Refresh Stop Loss

                    // Trailing stops follow the price: a back stop sits TrailingTicks below the
                    // back price and only moves up, and a lay stop sits TrailingTicks above the
                    // lay price and only moves down. When the stop odd moves, the ladder marker
                    // moves from the old cell to the new one.
                    foreach (Selection sel in market.Selections.Where(l => l.StopLossBets != null && l.StopLossBets.Count > 0))
                    {
                        List<Bet> remove = new List<Bet>();
                        foreach (Bet bet in sel.StopLossBets)
                        {
                            if (bet.Trailing)
                            {
                                double trailingOdd = bet.Odd;
                                if (bet.Side == Side.BACK && sel.BackOdd != null)
                                {
                                    double odd = Tool.GetOdd((double)sel.BackOdd, -bet.TrailingTicks);
                                    trailingOdd = trailingOdd < odd ? odd : trailingOdd;
                                }
                                else if (bet.Side == Side.LAY && sel.LayOdd != null)
                                {
                                    double odd = Tool.GetOdd((double)sel.LayOdd, bet.TrailingTicks);
                                    trailingOdd = trailingOdd > odd ? odd : trailingOdd;
                                }

                                if (bet.SLOdd != trailingOdd)
                                {
                                    // Markers exist only for prices present in LadderData, so a
                                    // stop odd off the ladder moves without one.
                                    if (sel.LadderData.ContainsKey(bet.SLOdd))
                                    {
                                        if (bet.Side == Side.BACK)
                                        {
                                            sel.LadderData[bet.SLOdd].HasStopLossBetsBack = false;
                                        }
                                        else if (bet.Side == Side.LAY)
                                        {
                                            sel.LadderData[bet.SLOdd].HasStopLossBetsLay = false;
                                        }
                                    }

                                    if (sel.LadderData.ContainsKey(trailingOdd))
                                    {
                                        if (bet.Side == Side.BACK)
                                        {
                                            sel.LadderData[trailingOdd].HasStopLossBetsBack = true;
                                        }
                                        else if (bet.Side == Side.LAY)
                                        {
                                            sel.LadderData[trailingOdd].HasStopLossBetsLay = true;
                                        }
                                    }

                                    bet.SLOdd = trailingOdd;
                                }
                                bet.Odd = trailingOdd;
                            }
                            // A back stop fires when the lay price falls to or below its odd. A
                            // lay stop fires when the back price rises to or above its odd. No
                            // price means no trigger, and a stop needs the back price it is placed
                            // at.
                            if (bet.Side == Side.BACK && sel.LayOdd != null && sel.BackOdd != null && sel.LayOdd <= bet.Odd ||
                                bet.Side == Side.LAY && sel.BackOdd != null && sel.BackOdd >= bet.Odd)
                            {
                                // A fired stop is sent at the current back price. A trailing hedge
                                // stop rescales its stake by TrailingOdd over the new odd, e.g.
                                // 4.0 / 2.0 x 10 = 20. It is reset as a fresh order and leaves the
                                // stop list with its ladder marker cleared.
                                bet.Odd = (double)sel.BackOdd;
                                if (bet.Trailing)
                                {
                                    bet.Stake = bet.TrailingHedge ? Math.Round(bet.TrailingOdd / bet.Odd * bet.Stake, 2) : bet.Stake;
                                }
                                bet.IsCancel = false;
                                bet.IsMatched = false;
                                bet.StopLoss = null;
                                bets.Add(bet);
                                remove.Add(bet);
                            }
                        }
                        foreach (Bet bet in remove)
                        {
                            if (sel.LadderData.ContainsKey(bet.SLOdd))
                            {
                                LadderInfo info = sel.LadderData[bet.SLOdd];
                                if (bet.Side == Side.BACK)
                                {
                                    info.HasStopLossBetsBack = false;
                                }
                                else if (bet.Side == Side.LAY)
                                {
                                    info.HasStopLossBetsLay = false;
                                }
                            }
                            sel.StopLossBets.Remove(bet);
                        }
                    }

                    #endregion

                    #region Refresh Schedule Bets

                    // In an active market a back schedule bet fires when either price is at or
                    // below its odd, and a lay one when either is at or above; a missing price
                    // compares false. Bets of closed markets are dropped, and other states keep
                    // them waiting.
                    List<Bet> removeBets = new List<Bet>();
                    foreach (Bet bet in scheduleBets.Where(l => l.MarketId == market.Id))
                    {
                        if (market.State == MarketStatus.ACTIVE)
                        {
                            Selection sel = market.Selections.FirstOrDefault(l => l.Id == bet.SelectionId && l.Handicap == bet.Handicap);
                            if (sel != null)
                            {
                                if (bet.Side == Side.BACK && (sel.BackOdd <= bet.Odd || sel.LayOdd <= bet.Odd))
                                {
                                    bets.Add(bet);
                                    removeBets.Add(bet);
                                }
                                else if (bet.Side == Side.LAY && (sel.BackOdd >= bet.Odd || sel.LayOdd >= bet.Odd))
                                {
                                    bets.Add(bet);
                                    removeBets.Add(bet);
                                }
                            }
                        }
                        else if (market.State == MarketStatus.CLOSED)
                        {
                            removeBets.Add(bet);
                        }
                    }
                    // Removal takes the same lock WPF uses for the bound collection.
                    lock (_scheduleBets)
                    {
                        foreach (Bet bet in removeBets)
                        {
                            scheduleBets.Remove(bet);
                        }
                    }

                    #endregion

                    #region Refresh Livescore

                    // A score is attached once the market is in play and scores are shown; hiding
                    // scores detaches it.
                    if (market.Score == null && market.IsInPlay && options.IsLiveScoresVisible && scores.Any(l => l.EventId == market.EventId))
                    {
                        market.Score = scores.FirstOrDefault(l => l.EventId == market.EventId);
                    }
                    else if (!options.IsLiveScoresVisible)
                    {
                        market.Score = null;
                    }

                    #endregion

                    // Orders and cancels collected in this pass are sent without waiting.
                    if (bets.Count > 0)
                    {
                        PlaceBet(market, bets).Forget();
                    }
                    if (cancelBets.Count > 0)
                    {
                        CancelBets(market, cancelBets).Forget();
                    }
                }
                CoreStatus coreStatus = betfairStatus.CoreStatus["marketStream"];
                coreStatus.AddData(DateTime.Now.Subtract(startDate).TotalMilliseconds, 200);

            }
            catch (Exception)
            {
            }
            refreshMarketStreamTimer.Change(200, Timeout.Infinite);
        }

        /// <summary>
        /// Polls the status of tracked offers every 3 s. PLACED and MATCHED offers are refetched
        /// and applied per cached market, then dropped once nothing remains; CANCELLED and LAPSED
        /// ones are dropped. Offers with any other returned status stay tracked for the next poll.
        /// </summary>
        private async Task RefreshBets()
        {
            refreshBetsTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                //check bets
                if (fulltBetIds.Count > 0)
                {
                    var ids = fulltBetIds.Keys.ToList();
                    var betStatus = await whiteLabelClient.CheckBetStatus(ids);
                    if (betStatus != null)
                    {
                        ids = betStatus.Where(l => l.Value == "PLACED" || l.Value == "MATCHED").Select(l => l.Key).ToList();
                        if (ids.Count > 0)
                        {
                            List<WhiteLabelApi.TO.BetChange> orders = await whiteLabelClient.GetCurrentBets(ids);
                            if (orders != null)
                            {
                                foreach (var bc in orders.GroupBy(l => l.MarketId, (key, value) => new { MarketId = key, Bets = value }))
                                {
                                    Market market;
                                    if (allMarkets.TryGetValue(bc.MarketId, out market))
                                    {
                                        ProcessWhiteLabelOrdersChangeCommand(market, bc.Bets);
                                    }
                                }
                                foreach (var order in orders)
                                {
                                    // An order with no size remaining, null or 0, stops being
                                    // tracked.
                                    if (order.SizeRemaining == null || order.SizeRemaining == 0)
                                    {
                                        fulltBetIds.TryRemove(Convert.ToInt64(order.Id), out _);
                                    }
                                }
                            }
                        }

                        ids = betStatus.Where(l => l.Value == "CANCELLED" || l.Value == "LAPSED").Select(l => l.Key).ToList();
                        foreach (var id in ids)
                        {
                            fulltBetIds.TryRemove(id, out _);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            refreshBetsTimer.Change(3000, Timeout.Infinite);
        }

        /// <summary>
        /// Derives the market's green-up position from each active runner's SessionProfit and
        /// current prices, then sets ProfitType, Profit, the cash-out flags, each runner's Level
        /// and the cash-out sound. Closed markets take the winner's profit; other markets that are
        /// not active get their flags and levels cleared. Errors are logged.
        /// </summary>
        public void CheckHedge(Market market)
        {
            try
            {
                if (market.State == MarketStatus.ACTIVE && market.Selections.Count > 0)
                {
                    double minimumStake = Tool.GetMinimumStake(user.Currency);
                    bool isBack = false;
                    double hedge = 0;

                    bool isBackLay = false;
                    double hedgeBackLay = 0;

                    bool isLayBack = false;
                    double hedgeLayBack = 0;

                    bool isMiddle = false;
                    double hedgeMiddle = 0;

                    foreach (Selection sel in market.Selections.Where(l => l.Status == RunnerStatus.ACTIVE))
                    {
                        // A loss needs a stake of |SessionProfit| / back price, using 1.01 when
                        // there is no back, e.g. -20 at 2.5 gives 8; it is zeroed when under the
                        // currency minimum at a back of exactly 1000. hedgeMiddle sums the stake
                        // differences across runners.
                        if (sel.SessionProfit <= 0)
                        {
                            double backOdd = (sel.BackOdd != null) ? (double)sel.BackOdd : 1.01;
                            double betLay = Math.Round(Math.Abs(sel.SessionProfit) / backOdd, 2);
                            betLay = (betLay < minimumStake) && (backOdd == 1000) ? 0 : betLay;

                            isMiddle = isMiddle || betLay >= 0.01;

                            hedgeMiddle += sel.BetsStakeLay - sel.BetsStakeBack - betLay;
                        }
                        else if (sel.SessionProfit > 0)
                        {
                            // A profit needs |SessionProfit| / lay price, using 1000 when there is
                            // no lay, e.g. 30 at 3.0 gives 10; it is zeroed when under the minimum
                            // at a lay of exactly 1.01.
                            double layOdd = (sel.LayOdd != null) ? (double)sel.LayOdd : 1000;
                            double betBack = Math.Round(Math.Abs(sel.SessionProfit) / layOdd, 2);
                            betBack = (betBack < minimumStake) && (layOdd == 1.01) ? 0 : betBack;

                            isMiddle = isMiddle || betBack >= 0.01;

                            hedgeMiddle += betBack + sel.BetsStakeLay - sel.BetsStakeBack;
                        }
                    }
                    // The alternatives take copies of the middle figures before the comparison
                    // picks ProfitType; isBack records whether any runner needs a stake of at
                    // least 0.01.
                    isBackLay = isLayBack = isMiddle;
                    hedgeLayBack = hedgeBackLay = hedgeMiddle;
                    if ((hedgeMiddle >= hedgeBackLay) && (hedgeMiddle >= hedgeLayBack))
                    {
                        isBack = isMiddle;
                        hedge = hedgeMiddle;
                        market.ProfitType = isBack ? (int)ProfitType.BACK : (int)ProfitType.BOOK;
                    }
                    else if ((hedgeBackLay >= hedgeMiddle) && (hedgeBackLay >= hedgeLayBack))
                    {
                        isBack = isBackLay;
                        hedge = hedgeBackLay;
                        market.ProfitType = isBack ? (int)ProfitType.LAY : (int)ProfitType.BOOK;
                    }
                    else
                    {
                        isBack = isLayBack;
                        hedge = hedgeLayBack;
                        market.ProfitType = isBack ? (int)ProfitType.GREEN_BOOK : (int)ProfitType.BOOK;
                    }

                    // Profit is the larger of the worst runner profit and hedge, rounded to 2,
                    // e.g. worst -5 and hedge 3 give 3. Cash-out is offered when a stake is
                    // needed, the worst profit is below hedge and selection cash-out or training
                    // mode allows it; AllowCashOut also needs no bet delay running.
                    double minimumProfit = market.Selections != null && market.Selections.Count > 0 ? market.Selections.Min(l => l.Profit) : hedge;
                    market.Profit = minimumProfit < hedge ? Math.Round(hedge, 2) : Math.Round(minimumProfit, 2);
                    market.AllowCashOut = !market.IsBetDelay && (market.AllowSelectionsCashOut || Mode.Instance.IsTrainingMode);
                    market.HasCashOut = isBack && minimumProfit < hedge && (market.AllowSelectionsCashOut || Mode.Instance.IsTrainingMode);

                    // Level projects the market profit at the runner's price: Profit + (price - 1)
                    // x Profit, using the back price when positive and the lay when negative, e.g.
                    // 3 at back 2.5 gives 7.5. It is 0 when profit is 0 or that price is missing,
                    // and left unchanged for runners with zero profit otherwise.
                    foreach (Selection sel in market.Selections.Where(l => l.Status == RunnerStatus.ACTIVE))
                    {
                        if (market.Profit == 0 || (market.Profit > 0 && sel.BackOdd == null) || (market.Profit < 0 && sel.LayOdd == null))
                        {
                            sel.Level = 0;
                        }
                        else if (sel.Profit != 0)
                        {
                            sel.Level = market.Profit + ((market.Profit > 0) ? (((double)sel.BackOdd) - 1) * market.Profit : (((double)sel.LayOdd) - 1) * market.Profit);
                        }
                    }
                    // Only for markets starting after runDate: the flag is armed while cash-out is
                    // offered, and the sound plays once when it stops being offered with a nonzero
                    // hedge.
                    if (UserOptions.AllowSounds && runDate < market.StartDate)
                    {
                        if (!market.HasCashOut && hedge != 0 && market.IsSoundCashOutOn)
                        {
                            Sound sound = UserOptions.Sounds.FirstOrDefault(l => l.IsActive && l.Rule == SoundRule.CASH_OUT);
                            if (sound != null)
                            {
                                if (sound.IsCustom)
                                {
                                    System.Media.SoundPlayer player = new System.Media.SoundPlayer(sound.PathCustom);
                                    player.Play();
                                }
                                else
                                {
                                    System.Media.SoundPlayer player = new System.Media.SoundPlayer(Application.GetResourceStream(new Uri(sound.Path, UriKind.RelativeOrAbsolute)).Stream);
                                    player.Play();
                                }
                            }
                            market.IsSoundCashOutOn = false;
                        }
                        else if (market.HasCashOut)
                        {
                            market.IsSoundCashOutOn = true;
                        }
                    }
                }
                else if (market.Status == MarketStatus.CLOSED && market.Selections.Count > 0)
                {
                    // Closed markets show the winning runner's profit and clear all levels;
                    // without a winner only ProfitType changes.
                    market.ProfitType = (int)ProfitType.NONE;
                    Selection sel = market.Selections.FirstOrDefault(l => l.Status == RunnerStatus.WINNER);
                    if (sel != null)
                    {
                        market.Profit = sel.Profit;
                        foreach (Selection s in market.Selections)
                        {
                            s.Level = 0;
                        }
                    }
                }
                else
                {
                    market.ProfitType = (int)ProfitType.NONE;
                    market.HasCashOut = false;
                    market.AllowCashOut = false;
                    foreach (Selection sel in market.Selections)
                    {
                        sel.Level = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("CheckHedge", 0, ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Greens up a market with hedge orders. It needs HasCashOut and a non-line market, and is
        /// throttled by CashoutDate to one attempt per bet delay plus 5 s, e.g. a delay of 5 allows
        /// the next after 10 s. Unless unmatched bets are kept, tick-offset and stop-loss markers
        /// are cleared, their bet ids queued for removal, stop lists emptied and all unmatched bets
        /// cancelled first.
        /// </summary>
        public async Task PlaceCashOut(Market market)
        {
            try
            {
                if (!market.IsLine && market.HasCashOut && DateTime.Now > market.CashoutDate)
                {
                    market.CashoutDate = DateTime.Now.AddSeconds(market.BetDelay + 5);
                    if (!options.CashOutUnmatchedBets)
                    {
                        foreach (Selection sel in market.Selections)
                        {
                            foreach (LadderInfo ladder in sel.LadderData.Values)
                            {
                                ladder.HasTickOffsetBetsBack = false;
                                ladder.HasTickOffsetBetsLay = false;
                                ladder.HasStopLossBetsBack = false;
                                ladder.HasStopLossBetsLay = false;
                                sel.RemoveTickOffsetIds.AddRange(ladder.BetIds);
                                sel.RemoveStopLossIds.AddRange(ladder.BetIds);
                            }
                            sel.StopLossBets.Clear();
                        }
                        // Awaited, so the cancels are requested before the hedge orders are sent.
                        await CancelBets(market);
                    }

                    double minimumStake = Tool.GetMinimumStake(user.Currency);
                    List<Bet> bets = new List<Bet>();
                    foreach (Selection sel in market.Selections.Where(l => l.Status == RunnerStatus.ACTIVE))
                    {
                        // A losing runner gets a BACK at the back price shifted by -CashOutBuffer
                        // ticks, stake |SessionProfit| / back, e.g. -20 at 2.5 gives 8; a
                        // profitable one gets a LAY at the lay price shifted by +CashOutBuffer
                        // ticks, e.g. 30 at 3.0 gives 10. Stakes under the minimum at 1000 or 1.01
                        // are zeroed and skipped.
                        if (sel.SessionProfit < 0) // Loss
                        {
                            if (sel.BackOdd != null)
                            {
                                double backOdd = (double)sel.BackOdd;
                                double betLay = Math.Abs(sel.SessionProfit / backOdd);
                                betLay = Math.Round((betLay < minimumStake) && (backOdd == 1000) ? 0 : betLay, 2);
                                if (Math.Round(betLay, 2) > 0)
                                {
                                    backOdd = Tool.GetOdd(backOdd, -options.CashOutBuffer);
                                    Bet bet = new Bet("0", "", market.Id, sel.Id, sel.Name, Side.BACK, backOdd, Math.Round(betLay, 2), options.Options.PersistenceType, sel.Handicap, DateTime.Now, market.IsLine);
                                    bet.IsHedge = true;
                                    bet.IsHedgeBet = true;
                                    bets.Add(bet);
                                }
                            }
                        }
                        else if (sel.SessionProfit > 0) // Profit
                        {
                            if (sel.LayOdd != null)
                            {
                                double layOdd = (double)sel.LayOdd;
                                double betBack = Math.Abs(sel.SessionProfit / layOdd);
                                betBack = Math.Round((betBack < minimumStake) && (layOdd == 1.01) ? 0 : betBack, 2);
                                if (Math.Round(betBack, 2) > 0)
                                {
                                    layOdd = Tool.GetOdd(layOdd, options.CashOutBuffer);
                                    Bet bet = new Bet("0", "", market.Id, sel.Id, sel.Name, Side.LAY, layOdd, Math.Round(betBack, 2), options.Options.PersistenceType, sel.Handicap, DateTime.Now, market.IsLine);
                                    bet.IsHedge = true;
                                    bet.IsHedgeBet = true;
                                    bets.Add(bet);
                                }
                            }
                        }
                    }
                    // All hedge orders go out as one batch through PlaceBet, subject to its stake
                    // limits.
                    if (bets.Count > 0)
                    {
                        await PlaceBet(market, bets);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.SetLog("CashOut", 0, ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Sends a batch of bets to one market and starts tracking the resulting offers. After the
        /// stake check, each bet gets a temporary id and a processing mark, and its request carries
        /// the stake with two decimals and a dot, e.g. 12.5 gives 12.50, plus a reference built
        /// from market, selection, handicap and clock ticks. The finally removes the processing
        /// marks of these bets whatever happens.
        /// </summary>
        public async Task PlaceBet(Market market, IEnumerable<Bet> bets)
        {
            try
            {
                List<WhiteLabelApi.TO.BetRequest> betRequests = new List<WhiteLabelApi.TO.BetRequest>();
                foreach (var b in bets)
                {
                    // A stake outside the limits throws to the outer catch, which reports it
                    // through cashOut; the check covers the whole batch before any bet is marked,
                    // and no bet of it is sent.
                    if (b.Stake < maxMinBet.MinBetSize)
                    {
                        throw new Exception($"Minimum stake allowed: {maxMinBet.MinBetSize:0}");
                    }
                    if (b.Stake > maxMinBet.MaxBetSize)
                    {
                        throw new Exception($"Maximum stake allowed: {maxMinBet.MaxBetSize:0}");
                    }
                }
                // Every stake is checked before any bet is marked as processing.
                foreach (var b in bets)
                {
                    b.Id = Interlocked.Increment(ref betsCount).ToString();
                    market.ProcessingBetsAdd(b);
                    long ticks = DateTime.Now.Ticks;
                    WhiteLabelApi.TO.BetRequest betRequest = new WhiteLabelApi.TO.BetRequest()
                    {
                        SelectionId = b.SelectionId,
                        Handicap = b.Handicap,
                        Side = b.Side,
                        Price = b.Odd,
                        Size = b.Stake.ToString("0.00").Replace(",", "."),
                        PersistenceType = b.PersistenceType,
                        BetUuid = string.Format("{0}_{1}_{2}__{3}", market.Id, b.SelectionId, b.Handicap, ticks)
                    };
                    betRequests.Add(betRequest);
                }
                try
                {
                    // Nothing is sent for an empty batch or a suspended, closed or inactive
                    // market; the finally still clears the marks.
                    if (market == null || market.Selections == null || bets.Count() == 0)
                    {
                        return;
                    }
                    if (market.Status == MarketStatus.SUSPENDED || market.Status == MarketStatus.CLOSED || market.Status == MarketStatus.INACTIVE)
                    {
                        return;
                    }
                    if (UserOptions.AllowSounds)
                    {
                        Sound playsound = UserOptions.Sounds.FirstOrDefault(l => l.IsActive && l.Rule == SoundRule.BET_PLACED);
                        if (playsound != null)
                        {
                            if (playsound.IsCustom)
                            {
                                System.Media.SoundPlayer player = new System.Media.SoundPlayer(playsound.PathCustom);
                                player.Play();
                            }
                            else
                            {
                                System.Media.SoundPlayer player = new System.Media.SoundPlayer(Application.GetResourceStream(new Uri(playsound.Path, UriKind.RelativeOrAbsolute)).Stream);
                                player.Play();
                            }
                        }
                    }

                    var betResults = await whiteLabelClient.PlaceBetAsync(market.Id, betRequests);
                    if (betResults != null)
                    {
                        // A non-OK status is logged and shown through cashOut, with the error
                        // sound when sounds are on.
                        if (betResults.Status != "OK")
                        {
                            logger.SetLogBetfair(MethodBase.GetCurrentMethod().ReflectedType.FullName, "PlaceBet: " + betResults.Status + "  >  " + betResults.Error, betResults.Status);
                            //update user on error screen
                            cashOut.IsBetfairErrorsVisible = true;
                            cashOut.ErrorBetfair = betResults.Status + "  >  " + betResults.Error;

                            if (UserOptions.AllowSounds)
                            {
                                Sound playsound = UserOptions.Sounds.FirstOrDefault(l => l.IsActive && l.Rule == SoundRule.BET_ERROR);
                                if (playsound != null)
                                {
                                    if (playsound.IsCustom)
                                    {
                                        System.Media.SoundPlayer player = new System.Media.SoundPlayer(playsound.PathCustom);
                                        player.Play();
                                    }
                                    else
                                    {
                                        System.Media.SoundPlayer player = new System.Media.SoundPlayer(Application.GetResourceStream(new Uri(playsound.Path, UriKind.RelativeOrAbsolute)).Stream);
                                        player.Play();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A bet delay is shown on the market, e.g. 5 gives BetDelayMax 5000
                            // and 5.000 sec, and on each bet's ladder cell, where hedge bets mark
                            // both sides.
                            if (betResults.BetDelay > 0)
                            {
                                market.BetDelayEnd = DateTime.Now.AddSeconds(betResults.BetDelay);
                                market.BetDelayMax = betResults.BetDelay * 1000;
                                market.BetDelayValue = 0;
                                market.BetDelayText = string.Format ("{0}.000 sec", betResults.BetDelay);
                                market.IsBetDelay = true;
                            }

                            // Offer ids are paired with bets by position, so the i-th id belongs
                            // to the i-th bet; a copy under the offer id is added to processing.
                            for (var i = 0; i < betResults.OfferIds.Count; i++)
                            {
                                long offerId = betResults.OfferIds.ElementAt(i).Value;
                                Bet bet = bets.ElementAt(i);
                                var innerBet = new Bet(offerId.ToString(), "", bet.MarketId, bet.SelectionId, bet.SelectionName, bet.Side, bet.Odd, bet.Stake, bet.PersistenceType, bet.Handicap, bet.PlacedDate, bet.IsLine);
                                innerBet.IsHedge = bet.IsHedge;
                                market.ProcessingBetsAdd(innerBet);
                                if (betResults.BetDelay > 0)
                                {
                                    var sel = market.Selections.FirstOrDefault(l => l.Id == bet.SelectionId && l.Handicap == bet.Handicap);
                                    if (sel != null)
                                    {
                                        if (sel.LadderData.TryGetValue(bet.Odd, out LadderInfo info))
                                        {
                                            info.BetDelayEnd = DateTime.Now.AddSeconds(betResults.BetDelay);
                                            info.BetDelayMax = betResults.BetDelay * 1000;
                                            info.IsBetDelay = true;
                                            info.BetDelaySide = bet.IsHedgeBet ? Side.ALL : bet.Side;
                                        }
                                    }
                                }
                            }

                            // The offers are tracked for polling as PENDING only once the delay
                            // has passed; TryAdd leaves an id already recorded by a bet push
                            // unchanged.
                            await Task.Delay(betResults.BetDelay * 1000);

                            for (int i = 0; i < betResults.OfferIds.Count; i++)
                            {
                                long offerId = betResults.OfferIds.ElementAt(i).Value;
                                fulltBetIds.TryAdd(offerId, "PENDING");
                            }
                        }
                    }
                    else
                    {
                        logger.SetLogBetfair(MethodBase.GetCurrentMethod().ReflectedType.FullName, "PlaceBet: Timeout  >  An error occurred while placing bet. Please try again.", "Timeout");
                        cashOut.IsBetfairErrorsVisible = true;
                        cashOut.ErrorBetfair = "Timeout  >  An error occurred while placing bet. Please try again.";
                    }
                }
                catch (Exception ex)
                {
                    logger.SetLogBetfair(MethodBase.GetCurrentMethod().ReflectedType.FullName, "PlaceBet: Error  >  " + ex.Message, "Error");
                    cashOut.IsBetfairErrorsVisible = true;
                    cashOut.ErrorBetfair = "Error  >  " + ex.Message;
                }
                finally
                {
                    foreach (var bet in bets)
                    {
                        market.ProcessingBetsRemove(bet);
                    }
                }
            }
            catch (Exception ex)
            {

                logger.SetLogBetfair(MethodBase.GetCurrentMethod().ReflectedType.FullName, "PlaceBet: Error  >  " + ex.Message, "Error");
                cashOut.IsBetfairErrorsVisible = true;
                cashOut.ErrorBetfair = "Error  >  " + ex.Message;
            }
        }

        /// <summary>
        /// Cancels the listed unmatched bets of a cached market; an unknown market id does nothing.
        /// </summary>
        public async Task CancelBets(string marketId, List<string> betIds)
        {
            Market market;
            if (!allMarkets.TryGetValue(marketId, out market))
            {
                return;
            }

            await CancelBets(market, market.UnmatchedBets.Where(l => betIds.Contains(l.Id)));
        }

        public async Task CancelBets(Market market)
        {
            await CancelBets(market, market.UnmatchedBets);
        }

        /// <summary>
        /// Does nothing for no bets or a closed market. Each bet is marked processing and becomes a
        /// request whose handicap has two decimals and a dot, e.g. -1.5 gives -1.50, and whose
        /// offer id is the bet id parsed as a long; a non-numeric id throws here, before the try,
        /// to the caller. A failed or missing response clears the marks, an OK one keeps them, and
        /// any response is followed by a status check whose result and errors are ignored.
        /// </summary>
        public async Task CancelBets(Market market, IEnumerable<Bet> bets)
        {
            if (bets == null || bets.Count() == 0)
            {
                return;
            }
            if (market.Status == MarketStatus.CLOSED)
            {
                return;
            }
            List<WhiteLabelApi.TO.CancelRequest> requests = new List<WhiteLabelApi.TO.CancelRequest>();
            foreach (Bet bet in bets)
            {
                market.ProcessingBetsAdd(bet);
                var request = new WhiteLabelApi.TO.CancelRequest
                {
                    SelectionId = bet.SelectionId,
                    Handicap = bet.Handicap.ToString("N2").Replace (",", "."),
                    Price = bet.Odd,
                    OfferId = Convert.ToInt64(bet.Id)
                };
                requests.Add(request);
            }
            try
            {
                WhiteLabelApi.TO.CancelResponse cancelResult = await whiteLabelClient.CancelBetsAsync(market.Id, requests);
                if (cancelResult != null)
                {
                    if (cancelResult.Status != "OK")
                    {
                        logger.SetLogBetfair(MethodBase.GetCurrentMethod().ReflectedType.FullName, "CancelBet: " + cancelResult.Status + "  >  " + cancelResult.Error, cancelResult.Status);
                        cashOut.IsBetfairErrorsVisible = true;
                        cashOut.ErrorBetfair = cancelResult.Status + "  >  " + cancelResult.Error;
                        foreach (Bet bet in bets)
                        {
                            market.ProcessingBetsRemove(bet);
                        }
                    }
                    try
                    {
                        _ = await whiteLabelClient.CheckBetStatus(requests.Select(l => l.OfferId));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    logger.SetLogBetfair(MethodBase.GetCurrentMethod().ReflectedType.FullName, "CancelBet: Timeout > An error occurred while canceling bet.Please try again.", "Timeout");
                    cashOut.IsBetfairErrorsVisible = true;
                    cashOut.ErrorBetfair = "Timeout  >  An error occurred while canceling bet. Please try again.";
                    foreach (Bet bet in bets)
                    {
                        market.ProcessingBetsRemove(bet);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.SetLogBetfair(MethodBase.GetCurrentMethod().ReflectedType.FullName, "CancelBet: Error  >  " + ex.Message, "Error");
                cashOut.IsBetfairErrorsVisible = true;
                cashOut.ErrorBetfair = "Error  >  " + ex.Message;
                foreach (Bet bet in bets)
                {
                    market.ProcessingBetsRemove(bet);
                }
            }
        }

        /// <summary>
        /// Runs the blocking service call on the thread pool and maps the result; any failure gives
        /// null.
        /// </summary>
        public async Task<TO.Version> CheckVersion()
        {
            TO.Version version = null;
            try
            {
                VersionResult result = await Task.Run(() => wtClient.CheckVersionWhiteLabel());
                if (result != null)
                {
                    version = new TO.Version();
                    version.Number = result.Number;
                    version.DownloadUrl = result.DownloadUrl;
                    version.CreationDate = result.CreationDate;
                    version.Features = result.Features;
                    version.FeaturesPT = result.FeaturesPT;
                    version.FeaturesES = result.FeaturesES;
                }
            }
            catch 
            {
            }
            return version;
        }

        /// <summary>
        /// Same pattern for the notification title and message in three languages.
        /// </summary>
        public async Task<Notification> CheckNotification()
        {
            Notification notification = null;
            try
            {
                var result = await Task.Run(() => wtClient.CheckNotification());
                if (result != null)
                {
                    notification = new Notification();
                    notification.Id = result.Id;
                    notification.TitleEN = result.TitleEN;
                    notification.TitlePT = result.TitlePT;
                    notification.TitleES = result.TitleES;
                    notification.MessageEN = result.MessageEN;
                    notification.MessagePT = result.MessagePT;
                    notification.MessageES = result.MessageES;
                }
            }
            catch 
            {
            }
            return notification;
        }

        /// <summary>
        /// A licence is returned only with a profile id and a renewal date. The user's email is
        /// copied whenever the service answers, even without a licence; since the licence is built
        /// first, a failure at that copy still returns it.
        /// </summary>
        public async Task<Licence> CheckLicence(string vendorClientId)
        {
            Licence licence = null;
            try
            {
                LicenceResult result = await Task.Run(() => wtClient.CheckUserLicence(vendorClientId));
                if (result != null)
                {
                    if (!string.IsNullOrEmpty(result.ProfileId) && result.NextRenewalDate.HasValue)
                    {
                        licence = new Licence();
                        licence.ProfileId = result.ProfileId;
                        licence.Provider = result.Provider;
                        licence.NextRenewalDate = result.NextRenewalDate.Value;

                    }
                    user.Email = result.Email;
                }
            }
            catch
            {
            }
            return licence;
        }

        /// <summary>
        /// Applies a price push to the light row of the current filter and to the Recent row at
        /// once, on the callback's thread, and queues it for the full Market, which the bag timer
        /// updates later.
        /// </summary>
        private void MessagePricesReceived(WhiteLabelApi.TO.MarketChange mc)
        {
            try
            {
                var info = markets.Values.FirstOrDefault(l => l.Id == mc.Id);
                if (info != null)
                {
                    info.ProcessWhiteLabelMarketChangeCommand(mc, runDate);
                }

                // Rows of the Recent filter are not in markets; they follow the same pushes.
                var recent = recentFilter.Markets.FirstOrDefault(l => l.Id == mc.Id);
                if (recent != null)
                {
                    recent.ProcessWhiteLabelMarketChangeCommand(mc, runDate);
                }

                if (allMarkets.TryGetValue(mc.Id, out var market))
                {
                    bagItems.Enqueue(new BagItem(market, mc));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Marks the prices socket down. When unlocked it waits 5 s, restarts the socket, resends
        /// both subscriptions with force and marks the socket up. On failure it waits 5 s more and
        /// starts over, so attempts repeat about every 10 s until one succeeds or the session is
        /// locked.
        /// </summary>
        private async void DisconnectionPricesHappened(string error)
        {
            user.SocketPrices = 0;
            if (isLocked)
            {
                return;
            }
            try
            {
                await Task.Delay(5000);

                await whiteLabelClient.StartPricesClientAsync();

                await SubscribeMarkets(true);

                user.SocketPrices = 1;
            }
            catch (Exception)
            {
                user.SocketPrices = 0;
                await Task.Delay(5000);
                DisconnectionPricesHappened("restart");
            }
        }

        /// <summary>
        /// Same reconnect loop for the ladder socket, without a status flag.
        /// </summary>
        private async void DisconnectionLadderHappened(string error)
        {
            if (isLocked)
            {
                return;
            }
            try
            {
                await Task.Delay(5000);

                await whiteLabelClient.StartLadderClientAsync();

                await SubscribeMarkets(true);
            }
            catch (Exception)
            {
                await Task.Delay(5000);
                DisconnectionLadderHappened("restart");
            }
        }

        /// <summary>
        /// Handles a bet push. Bets placed since runDate are recorded for polling. Selections of a
        /// cached market that had orders in the previous push but none now get an empty change,
        /// which clears their unmatched bets. Each market in the push is then processed, built
        /// first if not cached, and its selection keys are remembered for the next comparison.
        /// Markets that have left the cache are forgotten.
        /// </summary>
        private async void MessageBetsReceived(WhiteLabelApi.TO.BetChangeResponse changeResponse)
        {
            try
            {
                var currentBets = changeResponse.CurrentBets;
                foreach (var bc in currentBets.Where(l => l.PlacedDate > runDate))
                {
                    fulltBetIds.TryAdd(Convert.ToInt64(bc.Id), bc.Status);
                }

                var orders = currentBets.GroupBy(l => l.MarketId, (key, value) => new { MarketId = key, Bets = value });
                foreach (var marketId in fulltBetMarketIds.Keys.ToList())
                {
                    if (!allMarkets.TryGetValue(marketId, out var market))
                    {
                        fulltBetMarketIds.TryRemove(marketId, out _);
                        continue;
                    }

                    foreach (var selectionKey in fulltBetMarketIds[marketId].ToList())
                    {
                        if (!orders.Any(l => l.MarketId == marketId && l.Bets.Any(b => b.SelectionKey == selectionKey)))
                        {
                            // The key's parts give selection id and handicap, e.g. 123_1,5 gives
                            // 123 and 1.5; a comma decimal is turned into a dot and read with the
                            // invariant culture.
                            WhiteLabelApi.TO.BetChange bet = new WhiteLabelApi.TO.BetChange()
                            {
                                MarketId = marketId,
                                SelectionId = Convert.ToInt32(selectionKey.Split('_')[0]),
                                Handicap = Convert.ToDouble(selectionKey.Split('_')[1].Replace(",", "."), CultureInfo.InvariantCulture)
                            };
                            ProcessWhiteLabelOrdersChangeCommand(market, new List<WhiteLabelApi.TO.BetChange> { bet });
                            fulltBetMarketIds[marketId].Remove(selectionKey);
                        }
                    }
                    // A market left with no remembered keys is forgotten.
                    if (fulltBetMarketIds[marketId].Count == 0)
                    {
                        fulltBetMarketIds.TryRemove(marketId, out _);
                    }
                }

                foreach (var bc in orders)
                {
                    if (!allMarkets.TryGetValue(bc.MarketId, out var market))
                    {
                        // When the fetch fails GetMarket returns null, and the processing step's
                        // own catch swallows the resulting error.
                        market = await GetMarket(bc.MarketId);
                    }
                    ProcessWhiteLabelOrdersChangeCommand(market, bc.Bets);

                    // The set is replaced, not merged, so it holds exactly the keys of this push.
                    var hashset = new HashSet<string>(bc.Bets.Select(l => l.SelectionKey).Distinct());
                    fulltBetMarketIds.TryAdd(bc.MarketId, hashset);
                    fulltBetMarketIds[bc.MarketId] = hashset;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same reconnect loop for the bets socket, with its status flag.
        /// </summary>
        private async void DisconnectionBetsHappened(string error)
        {
            user.SocketBets = 0;
            if (isLocked)
            {
                return;
            }
            try
            {
                await Task.Delay(5000);
                await whiteLabelClient.StartBetsClientAsync();
                user.SocketBets = 1;
            }
            catch (Exception)
            {
                user.SocketBets = 0;
                await Task.Delay(5000);
                DisconnectionBetsHappened("restart");
            }
        }

        /// <summary>
        /// Copies the cash balance onto the user; with no user yet the update is dropped by the
        /// catch.
        /// </summary>
        private async void MessageBalanceReceived(WhiteLabelApi.TO.BalanceResponse balance)
        {
            try
            {
                user.Balance = balance.CashBalance;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same reconnect loop for the balance socket.
        /// </summary>
        private async void DisconnectionBalanceHappened(string error)
        {
            if (isLocked)
            {
                return;
            }
            try
            {
                await Task.Delay(5000);
                await whiteLabelClient.StartBalanceClientAsync();
            }
            catch (Exception)
            {
                await Task.Delay(5000);
                DisconnectionBalanceHappened("restart");
            }
        }

        /// <summary>
        /// Keeps two subscriptions in step with the caches: full markets from allMarkets and light
        /// rows from markets, each sent as market id to event id. A list is resent whole when any
        /// current id is missing from the last sent set, or when forced. E.g. sent {A, B} with
        /// cache {A, B, C} sends {A, B, C}; a cache of {A} sends nothing.
        /// </summary>
        public async Task SubscribeMarkets(bool force = false)
        {
            bool needSubscription = false;
            var fullMarketsDict = new Dictionary<string, string>();
            foreach (Market market in allMarkets.Values)
            {
                if (!marketFullIdsCall.ContainsKey(market.Id))
                {
                    needSubscription = true;
                }
                if (!fullMarketsDict.ContainsKey(market.Id))
                {
                    fullMarketsDict.Add(market.Id, market.EventId);
                }
            }
            if (needSubscription || force)
            {
                // The sent set is replaced by the whole current list, so removed ids stop counting
                // as sent.
                marketFullIdsCall = new ConcurrentDictionary<string, string>(fullMarketsDict);
                await whiteLabelClient.SubscribeFullMarketsAsync(fullMarketsDict);
            }

            needSubscription = false;
            var marketsDict = new Dictionary<string, string>();
            foreach (MarketInfo market in markets.Values)
            {
                if (!marketInfoIdsCall.ContainsKey(market.Id))
                {
                    needSubscription = true;
                }
                if (!marketsDict.ContainsKey(market.Id))
                {
                    marketsDict.Add(market.Id, market.EventId);
                }
            }
            if (needSubscription || force)
            {
                marketInfoIdsCall = new ConcurrentDictionary<string, string>(marketsDict);
                await whiteLabelClient.SubscribeMarketsAsync(marketsDict);
            }
        }

        /// <summary>
        /// Applies one price push or replayed snapshot to a full Market. A market definition
        /// updates state, in-play, winners and the stored snapshot, and may play the suspension or
        /// going-live sound; total matched and runner changes follow. Errors are swallowed.
        /// </summary>
        public void ProcessWhiteLabelMarketChangeCommand(Market market, WhiteLabelApi.TO.MarketChange change)
        {


            try
            {
                if (change.MarketDefinition != null)
                {
                    // Stored for replay by OpenMarket, GetMarkets, GetBetfairEvent and
                    // GetBetfairEventMarkets.
                    market.LastMarketChange = change;
                    if (change.MarketDefinition.Status == MarketDefinition.StatusEnum.OPEN)
                    {
                        if (change.MarketDefinition.InPlay != null)
                        {
                            // When in-play first arrives on a market that already had a state, the
                            // start moves to now and the race bar end to now plus HorseLiveMax.
                            if ((bool)change.MarketDefinition.InPlay && !market.IsInPlay && market.HasBetfairState)
                            {
                                market.StartDate = DateTime.Now;
                                market.HorseBarEnd = DateTime.Now.AddMilliseconds(market.HorseLiveMax);
                            }
                        }
                    }
                    if (UserOptions.AllowSounds)
                    {
                        if (market.State != MarketStatus.SUSPENDED && change.MarketDefinition.Status == MarketDefinition.StatusEnum.SUSPENDED && market.HasBetfairState && market.IsOpen)
                        {
                            Sound sound = UserOptions.Sounds.FirstOrDefault(l => l.IsActive && l.Rule == SoundRule.MARKET_SUSPENDED);
                            if (sound != null)
                            {
                                if (sound.IsCustom)
                                {
                                    System.Media.SoundPlayer player = new System.Media.SoundPlayer(sound.PathCustom);
                                    player.Play();
                                }
                                else
                                {
                                    System.Media.SoundPlayer player = new System.Media.SoundPlayer(Application.GetResourceStream(new Uri(sound.Path, UriKind.RelativeOrAbsolute)).Stream);
                                    player.Play();
                                }
                            }
                        }
                        // The going-live sound needs the market opened before its start, still
                        // open and not yet in play when the in-play flag arrives.
                        if (market.OpenDate < market.StartDate && market.IsOpen && !market.IsInPlay)
                        {
                            if (change.MarketDefinition.InPlay != null)
                            {
                                if ((bool)change.MarketDefinition.InPlay)
                                {
                                    Sound sound = UserOptions.Sounds.FirstOrDefault(l => l.IsActive && l.Rule == SoundRule.MARKET_LIVE);
                                    if (sound != null)
                                    {
                                        if (sound.IsCustom)
                                        {
                                            System.Media.SoundPlayer player = new System.Media.SoundPlayer(sound.PathCustom);
                                            player.Play();
                                        }
                                        else
                                        {
                                            System.Media.SoundPlayer player = new System.Media.SoundPlayer(Application.GetResourceStream(new Uri(sound.Path, UriKind.RelativeOrAbsolute)).Stream);
                                            player.Play();
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // OPEN maps to ACTIVE, SUSPENDED and CLOSED to themselves, anything else to
                    // INACTIVE. The next line only ever sets in-play, never clears it; the bet
                    // delay is reset to 0, and winners default to 1, with line markets set to 3.
                    market.State = change.MarketDefinition.Status == MarketDefinition.StatusEnum.OPEN ? MarketStatus.ACTIVE : change.MarketDefinition.Status == MarketDefinition.StatusEnum.SUSPENDED ? MarketStatus.SUSPENDED : change.MarketDefinition.Status == MarketDefinition.StatusEnum.CLOSED ? MarketStatus.CLOSED : MarketStatus.INACTIVE;
                    market.IsInPlay = market.IsInPlay || (change.MarketDefinition.InPlay != null && (bool)change.MarketDefinition.InPlay);
                    market.BetDelay = 0;
                    market.LastRefreshDate = DateTime.Now;
                    market.Starting = market.StartDate.Subtract(DateTime.Now);
                    market.NumberWinners = change.MarketDefinition.NumberOfWinners != null ? (int)change.MarketDefinition.NumberOfWinners : 1;
                    if (market.IsLine)
                    {
                        market.NumberWinners = 3;
                    }
                }
                if (change.Tv != null)
                {
                    market.TotalMatched = (double)change.Tv;
                }
                // HasBetfairState turns true from the second change on: 1 after the first, false;
                // 2 after the second, true. The checks above read the value from before this
                // change, so the first snapshot triggers no start reset and no sounds.
                market.Validation++;
                market.HasBetfairState = market.Validation > 1;

                if (change.Rc == null)
                {
                    return;
                }
                // Runner changes find their selection by id and, when given, handicap; the new
                // runner status comes from the definition's runner with the same id and handicap,
                // when the change carries a definition.
                foreach (WhiteLabelApi.TO.Rc runnerChange in change.Rc)
                {
                    Selection sel = market.Selections.FirstOrDefault(l => l.Id == runnerChange.Id && (runnerChange.Hc == null || l.Handicap == runnerChange.Hc));

                    if (sel != null)
                    {
                        RunnerDefinition.StatusEnum? newStatus = null;
                        if (change.MarketDefinition != null)
                        {
                            if (change.MarketDefinition.Runners != null && change.MarketDefinition.Runners.Any(l => l.Id == runnerChange.Id && l.Hc == runnerChange.Hc))
                            {
                                newStatus = change.MarketDefinition.Runners.FirstOrDefault(l => l.Id == runnerChange.Id && l.Hc == runnerChange.Hc).Status;
                            }
                        }
                        sel.Refresh(runnerChange, newStatus, market.State);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies order updates to one market. Per selection key it removes local unmatched bets
        /// the update no longer lists, adds or grows matched bets, adds or shrinks unmatched bets,
        /// and rebuilds open stakes per price; runner profits are then rebuilt from the matched
        /// bets. Keys with no selection are skipped and errors swallowed.
        /// </summary>
        private void ProcessWhiteLabelOrdersChangeCommand(Market market, IEnumerable<WhiteLabelApi.TO.BetChange> change)
        {
            try
            {
                var betConfirmeds = new List<Bet>();
                var betCancels = new List<Bet>();

                var items = change.GroupBy(l => l.SelectionKey, (key, value) => new { Key = key, UnmatchedOrders = value });
                foreach (var orderMarket in items)
                {
                    Selection sel = market.Selections.FirstOrDefault(l => l.Key == orderMarket.Key);
                    if (sel == null)
                    {
                        continue;
                    }

                    // Still unmatched means PLACED at any remaining size, or MATCHED with some
                    // size remaining, since && binds before ||.
                    var unmatchedOrders = orderMarket.UnmatchedOrders == null ? new List<WhiteLabelApi.TO.BetChange>() : orderMarket.UnmatchedOrders.Where(l => l.Status == "PLACED" || l.Status == "MATCHED" && l.SizeRemaining > 0);
                    List<Bet> cancel = new List<Bet>();
                    // A local unmatched bet missing from that set is removed and its tick-offset
                    // and stop-loss ladder markers cleared: a BACK bet clears the lay-side flags
                    // and a LAY bet the back-side ones.
                    foreach (Bet bet in market.UnmatchedBets.Where(l => l.SelectionId == sel.Id && l.Handicap == sel.Handicap))
                    {
                        if (!unmatchedOrders.Any(l => l.Id == bet.Id))
                        {
                            if (sel.LadderData.ContainsKey(bet.TPOdd))
                            {
                                LadderInfo info = sel.LadderData[bet.TPOdd];
                                if (bet.Side == Side.BACK)
                                {
                                    info.HasTickOffsetBetsLay = false;
                                }
                                else if (bet.Side == Side.LAY)
                                {
                                    info.HasTickOffsetBetsBack = false;
                                }
                            }
                            if (sel.LadderData.ContainsKey(bet.SLOdd))
                            {
                                LadderInfo info = sel.LadderData[bet.SLOdd];
                                if (bet.Side == Side.BACK)
                                {
                                    info.HasStopLossBetsLay = false;
                                }
                                else if (bet.Side == Side.LAY)
                                {
                                    info.HasStopLossBetsBack = false;
                                }
                            }

                            cancel.Add(bet);
                        }
                    }
                    // Removal happens after the scan, so the unmatched list is not changed while
                    // it is being enumerated.
                    foreach (var bet in cancel)
                    {
                        market.UnmatchedBetsRemove(bet);
                    }

                    if (orderMarket.UnmatchedOrders != null)
                    {
                        foreach (var order in orderMarket.UnmatchedOrders)
                        {
                            if (order.SizeMatched > 0)
                            {
                                bool newMatched = false;
                                Bet matched = market.Bets.FirstOrDefault(x => x.Id == order.Id);
                                if (matched == null)
                                {
                                    // A newly seen match is recorded at the average price rounded
                                    // to 2, or the order price when there is none. A known one
                                    // grows by the difference, e.g. recorded 10 and SizeMatched 25
                                    // add 15 and set the stake to 25. Match sounds apply to bets
                                    // placed after runDate: partial while still PLACED, full
                                    // otherwise.
                                    double matchedOdd = order.AveragePrice != null ? Math.Round((double)order.AveragePrice, 2) : Math.Round(order.Price, 2);
                                    matched = new Bet(order.Id, "", market.Id, sel.Id, sel.Name, order.Side, matchedOdd, order.SizeMatched, order.PersistenceType, order.Handicap, order.PlacedDate, market.IsLine);
                                    market.MatchedBetsAdd(matched);
                                    newMatched = true;
                                }
                                if (newMatched || matched.Stake < order.SizeMatched)
                                {
                                    double matchedStake = newMatched ? matched.Stake : order.SizeMatched - matched.Stake;
                                    matched.Stake = order.SizeMatched;
                                    if (runDate < matched.PlacedDate && UserOptions.AllowSounds)
                                    {
                                        Sound sound = null;
                                        if (order.Status == "PLACED")
                                        {
                                            sound = UserOptions.Sounds.FirstOrDefault(l => l.IsActive && l.Rule == SoundRule.BET_MATCHED_PARCIAL);
                                        }
                                        else
                                        {
                                            sound = UserOptions.Sounds.FirstOrDefault(l => l.IsActive && l.Rule == SoundRule.BET_MATCHED);
                                        }
                                        if (sound != null)
                                        {
                                            if (sound.IsCustom)
                                            {
                                                System.Media.SoundPlayer player = new System.Media.SoundPlayer(sound.PathCustom);
                                                player.Play();
                                            }
                                            else
                                            {
                                                System.Media.SoundPlayer player = new System.Media.SoundPlayer(Application.GetResourceStream(new Uri(sound.Path, UriKind.RelativeOrAbsolute)).Stream);
                                                player.Play();
                                            }
                                        }
                                    }
                                    // On line markets each ladder cell's hedge moves by the new
                                    // stake: a BACK adds it to cells below the matched odd and
                                    // takes it from cells above, a LAY the reverse; the matched
                                    // cell is unchanged.
                                    if (market.IsLine)
                                    {
                                        foreach (LadderInfo ladder in sel.LadderData.Values)
                                        {
                                            if (matched.Side == Side.BACK)
                                            {
                                                ladder.Hedge += ladder.Odd < matched.Odd ? matchedStake : ladder.Odd > matched.Odd ? -matchedStake : 0;
                                            }
                                            else
                                            {
                                                ladder.Hedge += ladder.Odd > matched.Odd ? matchedStake : ladder.Odd < matched.Odd ? -matchedStake : 0;
                                            }
                                        }
                                        sel.HasHedge = true;
                                    }
                                    // The matched bet's processing mark is cleared once its stake
                                    // is up to date.
                                    market.ProcessingBetsRemove(matched);
                                }
                            }

                            if (order.Status == "PLACED" || order.Status == "MATCHED")
                            {
                                if (order.SizeRemaining > 0)
                                {
                                    // An unmatched bet is added when new and updated only when its
                                    // remaining size shrinks, e.g. 20 to 12; a larger remaining
                                    // size leaves it as it is.
                                    bool addBet = false;
                                    Bet b = market.UnmatchedBets.FirstOrDefault(x => x.Id == order.Id);
                                    if (b == null)
                                    {
                                        b = new Bet(order.Id, "", market.Id, sel.Id, sel.Name, order.Side, order.Price, (double)order.SizeRemaining, order.PersistenceType, order.Handicap, order.PlacedDate, market.IsLine);
                                        market.UnmatchedBetsAdd(b);
                                        addBet = true;
                                    }
                                    if (addBet || b.Stake > order.SizeRemaining)
                                    {
                                        b.Odd = Math.Round(order.Price, 2);
                                        b.Stake = (double)order.SizeRemaining;
                                        b.PersistenceType = order.PersistenceType;
                                        market.ProcessingBetsRemove(b);
                                    }
                                }
                            }
                        }
                    }

                    // Remaining stakes are summed per price and side, e.g. two BACK orders at 3.0
                    // with 5 and 7 give 12 at 3.0, flagged persistent when any of them is PERSIST.
                    Dictionary<double, UnmatchedData> dictBack = orderMarket.UnmatchedOrders != null ? orderMarket.UnmatchedOrders.Where(l => (l.Status == "PLACED" || l.Status == "MATCHED") && l.Side == Side.BACK && l.SizeRemaining > 0).GroupBy(l => l.Price).ToDictionary(l => l.Key, l => new UnmatchedData() { Unmatched = l.Sum(o => (double)o.SizeRemaining), IsPersist = l.Any(o => o.PersistenceType == PersistenceType.PERSIST) }) : new Dictionary<double, UnmatchedData>();
                    Dictionary<double, UnmatchedData> dictLay = orderMarket.UnmatchedOrders != null ? orderMarket.UnmatchedOrders.Where(l => (l.Status == "PLACED" || l.Status == "MATCHED") && l.Side == Side.LAY && l.SizeRemaining > 0).GroupBy(l => l.Price).ToDictionary(l => l.Key, l => new UnmatchedData() { Unmatched = l.Sum(o => (double)o.SizeRemaining), IsPersist = l.Any(o => o.PersistenceType == PersistenceType.PERSIST) }) : new Dictionary<double, UnmatchedData>();
                    sel.RefreshOpenStakes(dictBack, dictLay);
                }

                // Same profit rebuild as the training-mode pass: every selection is rebuilt from
                // its own bets, whichever selections this change names.
                if (!market.IsLine)
                {
                    foreach (Selection selb in market.Selections)
                    {
                        selb.ProfitAux = 0;
                        selb.ProfitIfLoseAux = 0;
                    }
                    foreach (Selection sel in market.Selections)
                    {
                        double layOdd = 0;
                        double layStake = 0;

                        double backOdd = 0;
                        double backStake = 0;

                        double oddPrice = 0;
                        double oddStake = 0;
                        // With one winner and three runners, a back of 10 at 3.0 on the first and
                        // a lay of 10 at 2.0 on the second leave the first at 20 + 10 = 30, the
                        // second at -10 - 10 = -20 and the third at -10 + 10 = 0.
                        foreach (Bet bk in market.Bets.Where(l => l.SelectionId == sel.Id && l.Handicap == sel.Handicap && l.Side == Side.BACK).OrderBy(l => l.Odd))
                        {
                            if (oddPrice != bk.Odd)
                            {
                                if (oddPrice != 0)
                                {
                                    layOdd += oddPrice * oddStake;
                                    layStake += oddStake;
                                }
                                oddPrice = bk.Odd;
                                oddStake = 0;
                            }
                            oddStake += bk.Stake;

                            sel.ProfitAux += bk.Stake * (bk.Odd - 1);
                            sel.ProfitIfLoseAux -= bk.Stake;
                            if (market.NumberWinners == 1)
                            {
                                foreach (Selection seld in market.Selections.Where(l => l.Key != sel.Key))
                                {
                                    seld.ProfitAux -= bk.Stake;
                                }
                            }
                        }

                        layOdd += oddPrice * oddStake;
                        layStake += oddStake;
                        double averageLay = layStake == 0 ? 0 : layOdd / layStake;
                        double totalLay = layStake;

                        layOdd = 0;
                        layStake = 0;

                        oddPrice = 0;
                        oddStake = 0;
                        foreach (Bet bk in market.Bets.Where(l => l.SelectionId == sel.Id && l.Handicap == sel.Handicap && l.Side == Side.LAY).OrderBy(l => l.Odd))
                        {
                            if (oddPrice != bk.Odd)
                            {
                                if (oddPrice != 0)
                                {
                                    backOdd += oddPrice * oddStake;
                                    backStake += oddStake;
                                }
                                oddPrice = bk.Odd;
                                oddStake = 0;
                            }
                            oddStake += bk.Stake;

                            sel.ProfitAux -= bk.Stake * (bk.Odd - 1);
                            sel.ProfitIfLoseAux += bk.Stake;
                            if (market.NumberWinners == 1)
                            {
                                foreach (Selection seld in market.Selections.Where(l => l.Key != sel.Key))
                                {
                                    seld.ProfitAux += bk.Stake;
                                }
                            }
                        }

                        backOdd += oddPrice * oddStake;
                        backStake += oddStake;
                        double averageBack = backStake == 0 ? 0 : backOdd / backStake;
                        double totalBack = backStake;

                        sel.SetBetMatches(averageLay, totalLay, averageBack, totalBack, options.ShowHedge, false);
                    }
                    foreach (Selection selb in market.Selections)
                    {
                        selb.Profit = selb.ProfitAux;
                        selb.ProfitIfLose = selb.ProfitIfLoseAux;
                    }
                }
                else
                {
                    // Line markets take the best and worst ladder hedge; an empty ladder makes Max
                    // throw, ending the method through its catch.
                    foreach (Selection sel in market.Selections)
                    {
                        sel.Profit = sel.LadderData.Values.Max(l => l.Hedge);
                        sel.ProfitIfLose = sel.LadderData.Values.Min(l => l.Hedge);
                    }
                }

                if (betConfirmeds.Count > 0)
                {
                    PlaceBet(market, betConfirmeds).Forget();
                }

                if (betCancels.Count > 0)
                {
                    CancelBets(market, betCancels).Forget();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
