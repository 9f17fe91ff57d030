using Newtonsoft.Json;
using OBRETIX.BetfairAPI.TO;
using OBRETIX.WhiteLabelApi.TO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OBRETIX.WhiteLabelApi
{
    /// <summary>
    /// One session with the white-label API at site: REST calls under api/ and the prices, ladder,
    /// bets and balance sockets under ws/. The session token from LoginAsync goes with every later
    /// call (header on REST, query on sockets).
    /// </summary>
    public class Client
    {
        private readonly Uri site;
        private readonly CancellationToken token;
        private readonly Action<MarketChange> onPrices;
        private readonly Action<string> onPricesClosed;
        private readonly Action<BetChangeResponse> onBets;
        private readonly Action<string> onBetsClosed;
        private readonly Action<BalanceResponse> onBalance;
        private readonly Action<string> onBalanceClosed;
        private readonly Action<string> onLadderClosed;
        private readonly Dictionary<string, string> deviceTokens;
        private readonly HttpClient http;
        private readonly ConcurrentDictionary<string, ClientWebSocket> sockets = new ConcurrentDictionary<string, ClientWebSocket>();
        private readonly SemaphoreSlim sendGate = new SemaphoreSlim(1);
        /// <summary>
        /// Times are read as local time, the clock Factory compares them with.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local };
        private string sessionToken;

        /// <summary>
        /// The token stops the socket loops only; REST calls, Logout among them, still run after it
        /// is cancelled.
        /// </summary>
        public Client(string site, CancellationToken token, Action<MarketChange> onPrices, Action<string> onPricesClosed, Action<BetChangeResponse> onBets, Action<string> onBetsClosed, Action<BalanceResponse> onBalance, Action<string> onBalanceClosed, Action<string> onLadderClosed, Dictionary<string, string> deviceTokens)
        {
            this.site = new Uri(site.EndsWith("/") ? site : site + "/");
            this.token = token;
            this.onPrices = onPrices;
            this.onPricesClosed = onPricesClosed;
            this.onBets = onBets;
            this.onBetsClosed = onBetsClosed;
            this.onBalance = onBalance;
            this.onBalanceClosed = onBalanceClosed;
            this.onLadderClosed = onLadderClosed;
            this.deviceTokens = deviceTokens;
            this.http = new HttpClient { BaseAddress = this.site };
        }

        /// <summary>
        /// Sends this user's stored device token and stores the one the server answers with. A
        /// refused login throws; an account needing validation returns ValidationRequired and no
        /// session.
        /// </summary>
        public async Task<LoginResponse> LoginAsync(string username, string password, string approvalId, string locale)
        {
            string deviceToken;
            this.deviceTokens.TryGetValue(username, out deviceToken);
            var login = await this.SendAsync<LoginResponse>(HttpMethod.Post, "api/login", new { username, password, approvalId, locale, deviceToken });
            if (!login.ValidationRequired)
            {
                this.sessionToken = login.Token;
            }
            if (login.DeviceToken != null)
            {
                this.deviceTokens[username] = login.DeviceToken;
            }
            return login;
        }

        /// <summary>
        /// False when the server refuses the current token (expired or logged out).
        /// </summary>
        public async Task<bool> RefreshToken()
        {
            using (var response = await this.RequestAsync(HttpMethod.Post, "api/refresh", null))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }
                this.sessionToken = JsonConvert.DeserializeObject<LoginResponse>(await response.Content.ReadAsStringAsync()).Token;
                return true;
            }
        }

        /// <summary>
        /// Ends the session on the server and drops the sockets without calling their closed
        /// callbacks.
        /// </summary>
        public async Task Logout()
        {
            foreach (var name in this.sockets.Keys)
            {
                ClientWebSocket socket;
                if (this.sockets.TryRemove(name, out socket))
                {
                    socket.Abort();
                }
            }
            using (await this.RequestAsync(HttpMethod.Post, "api/logout", null))
            {
                this.sessionToken = null;
            }
        }

        public Task StartPricesClientAsync()
        {
            return this.StartSocketAsync("prices", this.onPrices, this.onPricesClosed);
        }

        /// <summary>
        /// The ladder socket streams the full markets (SubscribeFullMarketsAsync); its changes go
        /// to the prices callback as well.
        /// </summary>
        public Task StartLadderClientAsync()
        {
            return this.StartSocketAsync("ladder", this.onPrices, this.onLadderClosed);
        }

        public Task StartBetsClientAsync()
        {
            return this.StartSocketAsync("bets", this.onBets, this.onBetsClosed);
        }

        /// <summary>
        /// The server sends the balance as soon as this socket opens.
        /// </summary>
        public Task StartBalanceClientAsync()
        {
            return this.StartSocketAsync("balance", this.onBalance, this.onBalanceClosed);
        }

        public Task SubscribeFullMarketsAsync(Dictionary<string, string> markets)
        {
            return this.SendTextAsync("ladder", new { markets });
        }

        public Task SubscribeMarketsAsync(Dictionary<string, string> markets)
        {
            return this.SendTextAsync("prices", new { markets });
        }

        public Task<MaxMinBetResponse> GetBetMaxMin()
        {
            return this.SendAsync<MaxMinBetResponse>(HttpMethod.Get, "api/betlimits");
        }

        /// <summary>
        /// Empty type and id give the sports; otherwise the children of the node of that type and
        /// id.
        /// </summary>
        public Task<List<MenuItem>> GetMenuItems(string type, string id, string eventTypeId)
        {
            return this.SendAsync<List<MenuItem>>(HttpMethod.Get, "api/menu?type=" + Escape(type) + "&id=" + Escape(id) + "&eventTypeId=" + Escape(eventTypeId));
        }

        public Task<MarketsResponse> GetMarkets(string eventId)
        {
            return this.SendAsync<MarketsResponse>(HttpMethod.Get, "api/events/" + Escape(eventId) + "/markets");
        }

        public Task<SearchResponse> Search(string query)
        {
            return this.SendAsync<SearchResponse>(HttpMethod.Get, "api/search?query=" + Escape(query));
        }

        public Task<MarketCatalogue> GetMarket(string marketId)
        {
            return this.SendAsync<MarketCatalogue>(HttpMethod.Get, "api/markets/" + Escape(marketId));
        }

        public Task<List<FulltRace>> GetRaces(string eventTypeId)
        {
            return this.SendAsync<List<FulltRace>>(HttpMethod.Get, "api/races?eventTypeId=" + Escape(eventTypeId));
        }

        /// <summary>
        /// The first numMarkets markets of a sport, by traded volume when orderVolume is set,
        /// otherwise by start time.
        /// </summary>
        public Task<List<MarketCatalogue>> GetCataloguesAsync(string eventTypeId, int numMarkets, bool orderVolume)
        {
            return this.SendAsync<List<MarketCatalogue>>(HttpMethod.Get, "api/catalogues?eventTypeId=" + Escape(eventTypeId) + "&numMarkets=" + numMarkets.ToString(CultureInfo.InvariantCulture) + "&orderVolume=" + (orderVolume ? "true" : "false"));
        }

        /// <summary>
        /// OfferIds come back keyed by BetUuid, in request order.
        /// </summary>
        public Task<PlaceBetResponse> PlaceBetAsync(string marketId, List<BetRequest> bets)
        {
            return this.SendAsync<PlaceBetResponse>(HttpMethod.Post, "api/markets/" + Escape(marketId) + "/bets", bets);
        }

        public Task<CancelResponse> CancelBetsAsync(string marketId, List<CancelRequest> requests)
        {
            return this.SendAsync<CancelResponse>(HttpMethod.Post, "api/markets/" + Escape(marketId) + "/cancel", requests);
        }

        /// <summary>
        /// The status of each known offer id; unknown ids are left out.
        /// </summary>
        public Task<Dictionary<long, string>> CheckBetStatus(IEnumerable<long> offerIds)
        {
            return this.SendAsync<Dictionary<long, string>>(HttpMethod.Post, "api/bets/status", offerIds);
        }

        public Task<List<BetChange>> GetCurrentBets(List<long> offerIds)
        {
            return this.SendAsync<List<BetChange>>(HttpMethod.Post, "api/bets/current", offerIds);
        }

        private static string Escape(string text)
        {
            return Uri.EscapeDataString(text ?? string.Empty);
        }

        private Task<HttpResponseMessage> RequestAsync(HttpMethod method, string path, object body)
        {
            var request = new HttpRequestMessage(method, path);
            if (this.sessionToken != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.sessionToken);
            }
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            return this.http.SendAsync(request);
        }

        /// <summary>
        /// Throws HttpRequestException with the status and the server's text when the call fails.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body = null)
        {
            using (var response = await this.RequestAsync(method, path, body))
            {
                string text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(string.Format("{0} {1}: {2}", (int)response.StatusCode, path, text));
                }
                return JsonConvert.DeserializeObject<T>(text, Json);
            }
        }

        /// <summary>
        /// A socket started again replaces the old one, which is dropped without its closed
        /// callback.
        /// </summary>
        private async Task StartSocketAsync<T>(string name, Action<T> onMessage, Action<string> onClosed)
        {
            var uri = new UriBuilder(new Uri(this.site, "ws/" + name))
            {
                Scheme = this.site.Scheme == "https" ? "wss" : "ws",
                Query = "token=" + Escape(this.sessionToken)
            }.Uri;
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(uri, this.token);
            ClientWebSocket old = null;
            this.sockets.AddOrUpdate(name, socket, (key, value) => { old = value; return socket; });
            if (old != null)
            {
                old.Abort();
            }
            _ = Task.Run(() => this.ReceiveLoopAsync(name, socket, onMessage, onClosed));
        }

        /// <summary>
        /// Hands each whole text message to onMessage. When the socket closes or fails, onClosed
        /// gets the reason, unless the token was cancelled or the socket was replaced or dropped.
        /// </summary>
        private async Task ReceiveLoopAsync<T>(string name, ClientWebSocket socket, Action<T> onMessage, Action<string> onClosed)
        {
            string reason = "closed";
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), this.token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        reason = socket.CloseStatusDescription ?? reason;
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        string text = Encoding.UTF8.GetString(message.ToArray());
                        message.SetLength(0);
                        onMessage(JsonConvert.DeserializeObject<T>(text, Json));
                    }
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }
            ClientWebSocket current;
            if (!this.token.IsCancellationRequested && this.sockets.TryGetValue(name, out current) && current == socket)
            {
                this.sockets.TryRemove(name, out current);
                onClosed(reason);
            }
            socket.Dispose();
        }

        /// <summary>
        /// Sends one message at a time. While the socket is down nothing is sent: its reconnect
        /// subscribes everything again.
        /// </summary>
        private async Task SendTextAsync(string name, object message)
        {
            ClientWebSocket socket;
            if (!this.sockets.TryGetValue(name, out socket))
            {
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            await this.sendGate.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, this.token);
            }
            finally
            {
                this.sendGate.Release();
            }
        }
    }
}
