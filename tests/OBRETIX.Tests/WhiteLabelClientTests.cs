/*
 * Integration tests that drive the white-label API Client against the server held by
 * WhiteLabelServerFixture, over HTTP and web sockets. xUnit makes a new instance and a new Client
 * for each test but shares one fixture, so sessions and held bets from earlier tests stay in the
 * server's memory. Pushed messages reach the Client's callbacks, which complete the
 * TaskCompletionSources that the tests await with a ten-second limit. The users, sports, events
 * and prices checked come from the server's data file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using OBRETIX.BetfairAPI.TO;
using OBRETIX.Core.TO.WTSocket;
using OBRETIX.WhiteLabelApi;
using OBRETIX.WhiteLabelApi.TO;
using WT.BetfairSwagger.Model;
using Xunit;

namespace OBRETIX.Tests
{
    public class WhiteLabelClientTests : IClassFixture<WhiteLabelServerFixture>
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly WhiteLabelServerFixture server;
        /// <summary>
        /// The Client fills this map per username with the device token returned at login.
        /// </summary>
        private readonly Dictionary<string, string> deviceTokens = new Dictionary<string, string>();
        /// <summary>
        /// Each source is completed by the first push of its kind. TrySetResult ignores any later
        /// push, so a test sees only the first message.
        /// </summary>
        private readonly TaskCompletionSource<MarketChange> prices = new TaskCompletionSource<MarketChange>();
        private readonly TaskCompletionSource<BetChangeResponse> bets = new TaskCompletionSource<BetChangeResponse>();
        private readonly TaskCompletionSource<BalanceResponse> balance = new TaskCompletionSource<BalanceResponse>();
        private readonly Client client;

        public WhiteLabelClientTests(WhiteLabelServerFixture server)
        {
            this.server = server;
            this.client = new Client(server.Site, CancellationToken.None, m => this.prices.TrySetResult(m), _ => { }, b => this.bets.TrySetResult(b), _ => { },
                b => this.balance.TrySetResult(b), _ => { }, _ => { }, this.deviceTokens);
        }

        private Task<LoginResponse> LoginAsync()
        {
            return this.client.LoginAsync("alice", "alice-pass", "", "en");
        }

        private static BetRequest Bet(long selectionId, string uuid)
        {
            return new BetRequest { SelectionId = selectionId, Side = Side.BACK, Price = 2.1, Size = "10.00", PersistenceType = PersistenceType.LAPSE, BetUuid = uuid };
        }

        [Fact]
        public async Task LogsInKeepsTheDeviceTokenRefreshesAndLogsOut()
        {
            var login = await this.LoginAsync();
            Assert.Equal("GBP", login.Currency);
            var device = this.deviceTokens["alice"];
            await this.LoginAsync();
            // The server echoes a device token that is sent to it and makes a new one only when
            // none is sent. So the unchanged value shows that the second login sent the stored
            // token.
            Assert.Equal(device, this.deviceTokens["alice"]);

            Assert.True(await this.client.RefreshToken());
            Assert.Equal(5000, (await this.client.GetBetMaxMin()).MaxBetSize);
            await this.client.Logout();
            // After logout the server has removed the token, so its endpoint filter answers 401.
            // RefreshToken is expected to report false rather than throw.
            Assert.False(await this.client.RefreshToken());
        }

        [Fact]
        public async Task RefusesAWrongPasswordAndAsksForValidation()
        {
            // A wrong password gets a 401 JSON error, which the Client is expected to turn into
            // HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => this.client.LoginAsync("alice", "wrong", "", "en"));
            var login = await this.client.LoginAsync("bruno", "bruno-pass", "", "en");
            Assert.True(login.ValidationRequired);
            Assert.Equal("bruno@example.org", login.Email);
            // This user has a validation email, and no matching approval id was sent. The server
            // therefore answers with validationRequired and no token, so there is no session to
            // refresh.
            Assert.False(await this.client.RefreshToken());
        }

        [Fact]
        public async Task ReadsTheMenuAnEventsMarketsRacesAndACatalogue()
        {
            await this.LoginAsync();
            // An empty type gives the sports. The server sends each sport's name as every
            // translation, so En reads it.
            var sports = await this.client.GetMenuItems("", "", "");
            Assert.Equal(new[] { "Soccer", "Horse Racing" }, sports.Select(s => s.Translations.En));
            Assert.Equal(new[] { "1.301", "1.302" }, (await this.client.GetMarkets("3001")).MarketCatalogues.Select(m => m.MarketId));
            // The server groups the sport's events that have a venue by venue, and 4 counts their
            // markets.
            Assert.Equal(4, (await this.client.GetRaces("7")).SelectMany(r => r.Events).SelectMany(e => e.Markets).Count());

            var catalogue = await this.client.GetMarket("1.401");
            var runner = catalogue.Runners[0];
            Assert.Equal(("Horse Racing", 3), (catalogue.EventType.Name, catalogue.Runners.Count));
            // The server sets sortPriority to the runner's position plus one, so the first runner
            // has 1.
            Assert.Equal((201L, "Silver Brook", 1, "1"), (runner.SelectionId, runner.RunnerName, runner.SortPriority, runner.Metadata["CLOTH_NUMBER"]));
        }

        [Fact]
        public async Task PlacesABetReadsItBackAndCancelsIt()
        {
            await this.LoginAsync();
            // The bets socket is opened before placing, because the server pushes current bets
            // only to bets sockets that are open when the placing answer completes.
            await this.client.StartBetsClientAsync();
            var placed = await this.client.PlaceBetAsync("1.301", new List<BetRequest> { Bet(101, "a"), Bet(102, "b") });
            var id = placed.OfferIds["a"];
            // Offer ids come from a single Interlocked counter in request order, so the second bet
            // of the request gets the first id plus one.
            Assert.Equal(("OK", id + 1), (placed.Status, placed.OfferIds["b"]));
            Assert.Equal("PLACED", (await this.client.CheckBetStatus(new[] { id }))[id]);
            var bet = Assert.Single(await this.client.GetCurrentBets(new List<long> { id }));
            // SelectionKey is the selection id, an underscore and the handicap ("101_0").
            // SizeRemaining is the "10.00" size as parsed.
            Assert.Equal(("1.301", "101_0", "PLACED", 10.0), (bet.MarketId, bet.SelectionKey, bet.Status, bet.SizeRemaining));
            // The server stores DateTime.UtcNow, but the Client is expected to return local time.
            Assert.Equal(DateTimeKind.Local, bet.PlacedDate.Kind);
            // The push follows the placing answer, so the test awaits it. The push lists all of
            // the user's bets, including those left by earlier tests, hence Contains.
            Assert.Contains((await this.bets.Task.WaitAsync(Wait)).CurrentBets, b => b.Id == bet.Id);

            var cancel = new CancelRequest { SelectionId = 101, Handicap = "0.00", Price = 2.1, OfferId = id };
            // The server cancels only when every listed offer belongs to the user, is on this
            // market and is still PLACED. Otherwise the whole request gets BET_NOT_FOUND.
            Assert.Equal("OK", (await this.client.CancelBetsAsync("1.301", new List<CancelRequest> { cancel })).Status);
            Assert.Equal("CANCELLED", (await this.client.CheckBetStatus(new[] { id }))[id]);
        }

        [Fact]
        public async Task SendsTheBalanceOnConnectAndPricesOnSubscription()
        {
            await this.LoginAsync();
            await this.client.StartBalanceClientAsync();
            // The balance socket sends the cash balance as soon as it connects, without any
            // request.
            Assert.Equal(1250.5, (await this.balance.Task.WaitAsync(Wait)).CashBalance);

            await this.client.StartPricesClientAsync();
            // The subscription maps market id to event id. For each known market the server
            // answers on the prices socket with its definition and every runner's rungs.
            await this.client.SubscribeMarketsAsync(new Dictionary<string, string> { { "1.301", "3001" } });
            var change = await this.prices.Task.WaitAsync(Wait);
            Assert.Equal(("1.301", MarketDefinition.StatusEnum.OPEN, 3), (change.Id, change.MarketDefinition.Status.Value, change.Rc.Count));
            // This is the first back rung of the first runner, given as [price, size].
            Assert.Equal(new List<double> { 2.1, 120 }, change.Rc[0].Atb[0]);
        }

        [Fact]
        public void WTSocketCompletesAfterTheRelayGotTheText()
        {
            // WTSocket reads the relay address from this variable. The server's /relay prints each
            // text it receives, so the test waits for that line in the server output.
            Environment.SetEnvironmentVariable("WTSOCKET_URI", this.server.Site.Replace("http:", "ws:") + "relay");
            WTSocket.Create("relay-check-42");
            Assert.True(SpinWait.SpinUntil(() => this.server.Output.Contains("relay received: relay-check-42"), Wait));
        }

        [Fact]
        public async Task WTSocketCompletesWhenTheRelayClosesWithoutAReply()
        {
            // Binding port 0 and then releasing it yields a free port for the HttpListener below.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using var relay = new HttpListener { Prefixes = { "http://" + address } };
            relay.Start();
            // This relay reads one message and closes without replying.
            var closing = Task.Run(async () =>
            {
                var socket = (await (await relay.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
                await socket.ReceiveAsync(new ArraySegment<byte>(new byte[256]), CancellationToken.None);
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            });
            Environment.SetEnvironmentVariable("WTSOCKET_URI", "ws://" + address);
            WTSocket.Create("no-reply");
            await closing.WaitAsync(Wait);
            // TCs is expected to be complete once the relay has closed, even though no reply came.
            Assert.True(WTSocket.TCs.Task.IsCompleted);
        }
    }
}
