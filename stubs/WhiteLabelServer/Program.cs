// Stand-in for the white-label exchange API server (see README.md): a plain stand-in that lets the
// API client (003) and Factory run, not the real server. Users, menu, events, catalogues, races and
// bet limits come from whitelabel-data.json beside it; sessions and bets live in memory only.
// Run: dotnet run --project stubs/WhiteLabelServer -- http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "whitelabel-data.json")), JsonSerializerOptions.Web);
var markets = data.Events.SelectMany(e => e.Markets.Select(m => (Event: e, Market: m))).ToDictionary(x => x.Market.Id);
var sessions = new ConcurrentDictionary<string, UserData>();
var bets = new ConcurrentDictionary<long, HeldBet>();
var sockets = new ConcurrentDictionary<Conn, string>();
long lastOfferId = 100000;

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

// REST: session token as "Authorization: Bearer <token>"; sockets: ?token=<token>.
app.MapPost("/api/login", (LoginIn login) =>
{
    var user = data.Users.FirstOrDefault(u => u.Username == login.Username && u.Password == login.Password);
    if (user == null)
    {
        return Results.Json(new { error = "INVALID_USERNAME_OR_PASSWORD" }, statusCode: 401);
    }
    if (user.ValidationEmail != null && login.ApprovalId != user.ApprovalId)
    {
        return Results.Json(new { validationRequired = true, email = user.ValidationEmail });
    }
    return Results.Json(new { token = NewSession(user), deviceToken = login.DeviceToken ?? Guid.NewGuid().ToString("N"), currency = user.Currency });
});

var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) => UserOf(context.HttpContext.Request) == null ? Results.Unauthorized() : await next(context));
api.MapPost("/refresh", (HttpRequest request) =>
{
    var user = UserOf(request);
    sessions.TryRemove(TokenOf(request), out _);
    return new { token = NewSession(user) };
});
api.MapPost("/logout", (HttpRequest request) => Results.Ok(sessions.TryRemove(TokenOf(request), out _)));
api.MapGet("/betlimits", () => data.BetLimits);
api.MapGet("/menu", (string type, string id) => Menu(type ?? "", id));
api.MapGet("/events/{eventId}/markets", (string eventId) => new { marketCatalogues = data.Events.Where(e => e.Id == eventId).SelectMany(e => e.Markets.Select(m => Catalogue(e, m))) });
api.MapGet("/markets/{marketId}", (string marketId) => markets.TryGetValue(marketId, out var x) ? Results.Json(Catalogue(x.Event, x.Market)) : Results.NotFound());
api.MapGet("/search", (string query) => new
{
    content = data.Events.Where(e => e.Name.Contains(query ?? "", StringComparison.OrdinalIgnoreCase)).Select(e => new
    {
        id = e.Id, name = e.Name, eventTypeId = e.EventTypeId, sportName = data.Sports.First(s => s.Id == e.EventTypeId).Name,
        countryCode = e.CountryCode, raceMarketId = e.Venue != null ? e.Markets[0].Id : null, topMarkets = new[] { Catalogue(e, e.Markets[0]) }
    })
});
api.MapGet("/races", (string eventTypeId) => data.Events.Where(e => e.EventTypeId == eventTypeId && e.Venue != null).GroupBy(e => e.Venue)
    .Select(g => new { events = g.Select(e => new { markets = e.Markets.Select(m => new { id = m.Id, startTime = e.StartTime }) }) }));
api.MapGet("/catalogues", (string eventTypeId, int numMarkets, bool orderVolume) =>
{
    var list = markets.Values.Where(x => x.Event.EventTypeId == eventTypeId);
    list = orderVolume ? list.OrderByDescending(x => x.Market.TotalMatched) : list.OrderBy(x => x.Event.StartTime);
    return list.Take(numMarkets).Select(x => Catalogue(x.Event, x.Market));
});

// Bets are held as PLACED and never matched; offer ids follow the request order.
api.MapPost("/markets/{marketId}/bets", (HttpRequest request, string marketId, List<BetIn> placed) =>
{
    if (!markets.ContainsKey(marketId))
    {
        return Results.Json(new { status = "ERROR", error = "MARKET_NOT_FOUND" });
    }
    var user = UserOf(request).Username;
    var offerIds = new Dictionary<string, long>();
    foreach (var b in placed)
    {
        var id = Interlocked.Increment(ref lastOfferId);
        var size = double.Parse(b.Size, CultureInfo.InvariantCulture);
        bets[id] = new HeldBet(user, id.ToString(CultureInfo.InvariantCulture), marketId, b.SelectionId, b.Handicap, b.SelectionId.ToString(CultureInfo.InvariantCulture) + "_" + b.Handicap.ToString(CultureInfo.InvariantCulture),
            "PLACED", b.Side, b.PersistenceType, DateTime.UtcNow, b.Price, null, 0, size);
        offerIds[b.BetUuid] = id;
    }
    // The bets push follows the answer, as the offer ids reach the client first.
    request.HttpContext.Response.OnCompleted(() => PushBets(user));
    return Results.Json(new { status = "OK", betDelay = 0, offerIds });
});
api.MapPost("/markets/{marketId}/cancel", async (HttpRequest request, string marketId, List<CancelIn> cancels) =>
{
    var user = UserOf(request).Username;
    var found = cancels.Select(c => bets.GetValueOrDefault(c.OfferId)).Where(b => b != null && b.User == user && b.MarketId == marketId && b.Status == "PLACED").ToList();
    if (found.Count != cancels.Count)
    {
        return new { status = "ERROR", error = "BET_NOT_FOUND" };
    }
    foreach (var b in found)
    {
        bets[long.Parse(b.Id, CultureInfo.InvariantCulture)] = b with { Status = "CANCELLED", SizeRemaining = 0 };
    }
    await PushBets(user);
    return new { status = "OK", error = (string)null };
});
api.MapPost("/bets/status", (HttpRequest request, [FromBody] long[] ids) => OwnBets(request, ids).ToDictionary(b => b.Id, b => b.Status));
api.MapPost("/bets/current", (HttpRequest request, [FromBody] long[] ids) => OwnBets(request, ids));

// Sockets prices, ladder, bets and balance. A text {"markets":{marketId:eventId}} on a socket
// subscribes: each known market's definition and prices come back on that socket.
app.Map("/ws/{kind}", async (HttpContext http, string kind) =>
{
    var user = UserOf(http.Request);
    if (user == null || !http.WebSockets.IsWebSocketRequest)
    {
        http.Response.StatusCode = 401;
        return;
    }
    var conn = new Conn(await http.WebSockets.AcceptWebSocketAsync(), user.Username, kind, new SemaphoreSlim(1));
    sockets.TryAdd(conn, kind);
    if (kind == "balance")
    {
        await Send(conn, new { cashBalance = user.Balance });
    }
    string text;
    while ((text = await Receive(conn.Socket)) != null)
    {
        foreach (var id in JsonNode.Parse(text)?["markets"]?.AsObject().Select(p => p.Key) ?? [])
        {
            if (markets.TryGetValue(id, out var x))
            {
                await Send(conn, Change(x.Market));
            }
        }
    }
    sockets.TryRemove(conn, out _);
});

// The WT relay: acknowledges each text and prints it.
app.Map("/relay", async (HttpContext http) =>
{
    var conn = new Conn(await http.WebSockets.AcceptWebSocketAsync(), null, "relay", new SemaphoreSlim(1));
    string text;
    while ((text = await Receive(conn.Socket)) != null)
    {
        Console.WriteLine("relay received: " + text);
        await Send(conn, new { ack = true });
    }
});

app.Urls.Add(url);
await app.StartAsync();
Console.WriteLine("White-label server stand-in listening on " + url);
await app.WaitForShutdownAsync();

string TokenOf(HttpRequest request) => request.Query["token"].FirstOrDefault() ?? request.Headers.Authorization.ToString().Replace("Bearer ", "");

UserData UserOf(HttpRequest request) => sessions.GetValueOrDefault(TokenOf(request));

string NewSession(UserData user)
{
    var token = Guid.NewGuid().ToString("N");
    sessions[token] = user;
    return token;
}

IEnumerable<HeldBet> OwnBets(HttpRequest request, long[] ids) => ids.Select(id => bets.GetValueOrDefault(id)).Where(b => b != null && b.User == UserOf(request).Username);

Dictionary<string, string> Translations(string name) => new() { ["global|en"] = name, ["global|pt_br"] = name };

object Item(string id, string type, string eventTypeId, string countryCode, DateTime startTime, string name) =>
    new { id, type, eventTypeId, countryCode, startTime, translations = Translations(name) };

// "" gives the sports; a sport gives its competitions, or its races when it has venues; a
// competition gives its events; an event or race gives its markets.
IEnumerable<object> Menu(string type, string id) => type switch
{
    "" => data.Sports.Select(s => Item(s.Id, "EVENT_TYPE", s.Id, null, default, s.Name)),
    "EVENT_TYPE" => data.Events.Where(e => e.EventTypeId == id).DistinctBy(e => e.CompetitionId ?? e.Id).Select(e => e.Venue != null
        ? Item(e.Id, "RACE", e.EventTypeId, e.CountryCode, e.StartTime, e.Name)
        : Item(e.CompetitionId, "COMPETITION", e.EventTypeId, e.CountryCode, e.StartTime, e.CompetitionName)),
    "COMPETITION" => data.Events.Where(e => e.CompetitionId == id).Select(e => Item(e.Id, "EVENT", e.EventTypeId, e.CountryCode, e.StartTime, e.Name)),
    "EVENT" or "RACE" => data.Events.Where(e => e.Id == id).SelectMany(e => e.Markets.Select(m => Item(m.Id, "MARKET", e.EventTypeId, e.CountryCode, e.StartTime, m.Name))),
    _ => Enumerable.Empty<object>()
};

object Catalogue(EventData e, MarketData m) => new
{
    marketId = m.Id, marketName = m.Name, marketStartTime = e.StartTime, totalMatched = m.TotalMatched, commission = 5.0,
    eventType = new { id = e.EventTypeId, name = data.Sports.First(s => s.Id == e.EventTypeId).Name },
    @event = new { id = e.Id, name = e.Name, venue = e.Venue, countryCode = e.CountryCode, haveRadar = false },
    competition = e.CompetitionId == null ? null : new { id = e.CompetitionId, name = e.CompetitionName },
    description = new { marketType = m.Type, marketTime = e.StartTime, turnInPlayEnabled = true, raceType = e.RaceType },
    runners = m.Runners.Select((r, i) => new { selectionId = r.Id, runnerName = r.Name, handicap = 0.0, sortPriority = i + 1, metadata = r.Metadata ?? new() })
};

object Change(MarketData m) => new
{
    id = m.Id,
    tv = m.TotalMatched,
    marketDefinition = new { status = "OPEN", inPlay = false, numberOfWinners = m.Winners ?? 1, runners = m.Runners.Select(r => new { id = r.Id, hc = 0.0, status = "ACTIVE" }) },
    rc = m.Runners.Select(r => new { id = r.Id, hc = 0.0, atb = r.Atb, atl = r.Atl })
};

async Task PushBets(string user)
{
    var message = new { currentBets = bets.Values.Where(b => b.User == user).ToList() };
    foreach (var conn in sockets.Keys.Where(c => c.User == user && c.Kind == "bets"))
    {
        await Send(conn, message);
    }
}

static async Task Send(Conn conn, object message)
{
    var bytes = JsonSerializer.SerializeToUtf8Bytes(message, JsonSerializerOptions.Web);
    await conn.Gate.WaitAsync();
    try
    {
        await conn.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
    }
    catch (WebSocketException)
    {
    }
    finally
    {
        conn.Gate.Release();
    }
}

// The next whole text message, or null once the peer closes or drops the socket.
static async Task<string> Receive(WebSocket socket)
{
    var buffer = new byte[8192];
    var text = new MemoryStream();
    try
    {
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }
            text.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return Encoding.UTF8.GetString(text.ToArray());
            }
        }
    }
    catch (WebSocketException)
    {
        return null;
    }
}

record Data(Limits BetLimits, List<UserData> Users, List<SportData> Sports, List<EventData> Events);
record Limits(double MinBetSize, double MaxBetSize);
record UserData(string Username, string Password, string Currency, double Balance, string ValidationEmail, string ApprovalId);
record SportData(string Id, string Name);
record EventData(string Id, string Name, string EventTypeId, string CompetitionId, string CompetitionName, string CountryCode, string Venue, string RaceType, DateTime StartTime, List<MarketData> Markets);
record MarketData(string Id, string Name, string Type, int? Winners, double TotalMatched, List<RunnerData> Runners);
record RunnerData(long Id, string Name, Dictionary<string, string> Metadata, double[][] Atb, double[][] Atl);
record LoginIn(string Username, string Password, string ApprovalId, string Locale, string DeviceToken);
record BetIn(long SelectionId, double Handicap, string Side, double Price, string Size, string PersistenceType, string BetUuid);
record CancelIn(long OfferId);
record Conn(WebSocket Socket, string User, string Kind, SemaphoreSlim Gate);
record HeldBet([property: JsonIgnore] string User, string Id, string MarketId, long SelectionId, double Handicap, string SelectionKey, string Status, string Side,
    string PersistenceType, DateTime PlacedDate, double Price, double? AveragePrice, double SizeMatched, double? SizeRemaining);
