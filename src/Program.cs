/*
 * Builds and runs the server: registers the SQLite context factory, the LLM clients, the game
 * services as singletons and SignalR, sets up optional JWT sign-in, creates the database, then
 * maps the game hub and the room endpoints. A room moves through them in order: POST /api/rooms
 * creates the game with all its seats, GET lists open lobbies, join adds a human seat while the
 * lobby lasts, and ready starts the game once every human seat has marked ready.
 */
using System.Security.Claims;
using System.Text.Json.Serialization;
using Anthropic;
using ArmsFair.Server.Data;
using ArmsFair.Server.Hubs;
using ArmsFair.Server.Services;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;

// Without a configured connection string the database is the file armsfair.db, a path relative to
// the working directory.
builder.Services.AddDbContextFactory<ArmsFairDb>(o => o.UseSqlite(config.GetConnectionString("ArmsFair") ?? "Data Source=armsfair.db"));
// A missing configured key becomes an empty string rather than null.
builder.Services.AddSingleton(new AnthropicClient { ApiKey = config["Anthropic:ApiKey"] ?? "" });
// The configured base URL is used only when non-empty; otherwise the client uses the public API
// address.
builder.Services.AddHttpClient("openai", c => c.BaseAddress = new Uri(config["OpenAI:BaseUrl"] is { Length: > 0 } url ? url : "https://api.openai.com/"));
builder.Services.AddSingleton<GameStateService>();
builder.Services.AddSingleton<EventFeedService>();
builder.Services.AddSingleton<GameLogService>();
builder.Services.AddSingleton<PlayerActionService>();
builder.Services.AddSingleton<PhaseOrchestrator>();
builder.Services.AddSingleton<TickerService>();
// The hosted service is resolved from the singleton, so the TickerService injected into the hub
// and endpoints is the same running instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<TickerService>());
builder.Services.AddSingleton<BotPlayerService>();
builder.Services.AddSingleton<ScriptedBotPlayerService>();
// Enums travel as their names in both hub payloads and HTTP JSON, so a phase reads "Lobby" rather
// than a number.
builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

// Sign-in is optional: a valid token's subject is the player id. Keys come from the sign-in
// service's JWKS.
var jwks = new UgsJwksProvider(config["Ugs:JwksUrl"] ?? "");
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
{
    // Issuer and audience are not checked; signatures are checked against keys from the JWKS
    // provider, fetched synchronously inside the resolver on each validation.
    o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuer = false,
        ValidateAudience = false,
        IssuerSigningKeyResolver = (_, _, _, _) => jwks.GetKeysAsync().GetAwaiter().GetResult(),
    };
    // Browsers' SignalR clients send the token in the query string.
    o.Events = new JwtBearerEvents
    {
        OnMessageReceived = ctx =>
        {
            // Only requests under /hubs take the query-string token; other endpoints read the
            // usual Authorization header.
            if (ctx.Request.Path.StartsWithSegments("/hubs") && ctx.Request.Query["access_token"] is { Count: > 0 } token)
                ctx.Token = token;
            return Task.CompletedTask;
        },
    };
});
builder.Services.AddAuthorization();

var app = builder.Build();
// The schema is created, if absent, before the app starts serving.
using (var db = app.Services.GetRequiredService<IDbContextFactory<ArmsFairDb>>().CreateDbContext())
    db.Database.EnsureCreated();

// Authentication runs before authorization and the hub mapping, so Context.User carries the
// token's claims.
app.UseAuthentication();
app.UseAuthorization();
app.MapHub<GameHub>("/hubs/game");

// Null for an anonymous caller, whose id then comes from the request body or a fresh Guid.
static string? SignedInId(HttpContext ctx) =>
    ctx.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? ctx.User.FindFirstValue("sub");

// A seat is human when it has neither an LLM provider nor a scripted archetype.
static bool IsHuman(PlayerProfile p) => p.Provider == null && p.Archetype == null;

// Keeps the first 8 of the Guid's 32 dash-free hex digits after BotPlayerService.BotIdPrefix.
static string LlmSeatId() => BotPlayerService.BotIdPrefix + Guid.NewGuid().ToString("N")[..8];

app.MapPost("/api/rooms", (CreateRoomRequest req, HttpContext ctx, GameStateService games, BotPlayerService llmBots) =>
{
    var gameId = Guid.NewGuid().ToString();
    var playerId = SignedInId(ctx) ?? Guid.NewGuid().ToString();
    var cfg = BalanceConfig.FromDefaults();
    var players = new List<PlayerProfile>();
    // Without a username the creator only watches a bots-only match.
    if (!string.IsNullOrWhiteSpace(req.Username)) players.Add(PhaseOrchestrator.NewSeat(playerId, req.Username, cfg));
    // Seats are added in a fixed order (creator, then LLM bots of each provider, then each
    // scripted archetype) and numbered from 1 within each kind, so a count of 2 gives bots 1 and 2
    // and a count of zero adds none.
    for (int i = 1; i <= req.ClaudeBotCount; i++) players.Add(PhaseOrchestrator.NewSeat(LlmSeatId(), $"Claude Bot {i}", cfg, BotProvider.Claude));
    for (int i = 1; i <= req.ChatGptBotCount; i++) players.Add(PhaseOrchestrator.NewSeat(LlmSeatId(), $"ChatGPT Bot {i}", cfg, BotProvider.ChatGpt));
    foreach (var (archetype, count) in new[]
             {
                 (BotArchetype.AggressiveProfiteer, req.AggressiveBotCount), (BotArchetype.CautiousBalanced, req.CautiousBotCount),
                 (BotArchetype.PeaceBroker, req.PeaceBrokerBotCount), (BotArchetype.Opportunist, req.OpportunistBotCount),
             })
        for (int i = 1; i <= count; i++) players.Add(PhaseOrchestrator.NewSeat(PhaseOrchestrator.ScriptedSeatId(), $"{archetype} Bot {i}", cfg, archetype: archetype));

    // Room settings and game state are stored together under the new id; every seat was built from
    // the same balance config the state holds.
    games.Create(new GameRoom(gameId, req.RoomName, req.PlayerSlots, req.TimerPreset, req.VoiceEnabled, req.AiFillIn, req.IsPrivate, req.GameMode, req.IdleKick),
        new GameState { Id = gameId, Players = players, Balance = cfg });
    llmBots.SetApiKeysForGame(gameId, req.ClaudeApiKey ?? "", req.ChatGptApiKey ?? "");
    // The caller gets back its player id, which an anonymous client needs for the ready call and
    // JoinGame.
    return Results.Ok(new { gameId, playerId });
});

// Only lobby-phase rooms not marked private are listed; seats counts players already seated, bots
// included.
app.MapGet("/api/rooms", (GameStateService games) => games.ListGames()
    .Where(g => g.State.Phase == GamePhase.Lobby && !g.Room.IsPrivate)
    .Select(g => new
    {
        gameId = g.Room.Id, roomName = g.Room.Name, playerSlots = g.Room.PlayerSlots, seats = g.State.Players.Count,
        timerPreset = g.Room.TimerPreset, voiceEnabled = g.Room.VoiceEnabled, gameMode = g.Room.GameMode,
        aiFillIn = g.Room.AiFillIn, idleKick = g.Room.IdleKick,
    }));

app.MapPost("/api/rooms/{id}/join", (string id, JoinRoomRequest req, HttpContext ctx, GameStateService games) =>
{
    if (!games.TryGet(id, out var lobby) || !games.TryGetRoom(id, out var room)) return Results.NotFound(new { error = "ROOM_NOT_FOUND" });
    // Identity precedence: token subject, then the id in the body, else a fresh Guid.
    var playerId = SignedInId(ctx) ?? req.PlayerId ?? Guid.NewGuid().ToString();
    string? error = null;
    // The checks and the add run inside Mutate under the game's lock, so two joins cannot both
    // take the last slot.
    games.Mutate(id, live =>
    {
        // A player already seated gets success with no change, even after the game has started.
        if (live.Players.Any(p => p.Id == playerId)) return live;   // the same seat again
        if (live.Phase != GamePhase.Lobby) { error = "GAME_STARTED"; return live; }
        if (live.Players.Count >= room.PlayerSlots) { error = "ROOM_FULL"; return live; }
        return live with { Players = [.. live.Players, PhaseOrchestrator.NewSeat(playerId, req.Username ?? "Player", live.Balance)] };
    }, out _, lobby);
    // Refusals come back as 409 Conflict carrying GAME_STARTED or ROOM_FULL.
    return error is null ? Results.Ok(new { gameId = id, playerId }) : Results.Conflict(new { error });
});

app.MapPost("/api/rooms/{id}/ready", async (string id, ReadyRequest? req, HttpContext ctx, GameStateService games,
    PhaseOrchestrator orchestrator, TickerService ticker) =>
{
    if (!games.TryGet(id, out var lobby)) return Results.NotFound(new { error = "ROOM_NOT_FOUND" });
    if (lobby.Phase != GamePhase.Lobby) return Results.Conflict(new { error = "GAME_STARTED" });
    var humans = lobby.Players.Where(IsHuman).Select(p => p.Id).ToList();
    var playerId = SignedInId(ctx) ?? req?.PlayerId;
    // With no human seats, any ready call starts a bots-only match at once.
    if (humans.Count > 0)
    {
        // Only a human seat of this lobby may mark ready; a missing or unknown id gets 404.
        if (playerId is null || !humans.Contains(playerId)) return Results.NotFound(new { error = "PLAYER_NOT_FOUND" });
        games.MarkReady(id, playerId);
        // Until every human seat is marked, the call only records this one and answers started =
        // false.
        if (!humans.All(h => games.IsReady(id, h))) return Results.Ok(new { started = false });
    }
    await orchestrator.StartGameAsync(id);
    // The timer is armed for whatever phase StartGameAsync left the game in.
    if (games.TryGet(id, out var started)) ticker.SetPhase(id, started.Phase);
    return Results.Ok(new { started = true });
});

app.Run();

public partial class Program;
