using System.Collections.Concurrent;
using ArmsFair.Server.Data;
using ArmsFair.Server.Data.Entities;
using ArmsFair.Server.Hubs;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace ArmsFair.Server.Services;

/// <summary>
/// Moves each game through Lobby → Negotiation → Procurement → Sales → Consequences → the next
/// round's Negotiation, or GameOver. Advances are serialised per game.
/// </summary>
public partial class PhaseOrchestrator(
    GameStateService games,
    IHubContext<GameHub> hub,
    IServiceProvider services,
    IDbContextFactory<ArmsFairDb> dbFactory,
    EventFeedService eventFeed,
    ILogger<PhaseOrchestrator> logger)
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new();

    /// <summary>A new seat with the game's starting capital and reputation.</summary>
    public static PlayerProfile NewSeat(string id, string username, BalanceConfig cfg, BotProvider? provider = null, BotArchetype? archetype = null) => new()
    {
        Id = id,
        Username = username,
        Provider = provider,
        Archetype = archetype,
        Capital = cfg.StartingCapital,
        Reputation = cfg.StartingReputation,
    };

    public static string ScriptedSeatId() => "random_" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Starts a room's game: AI fill-in up to the room's slots, the seed world, the first demand
    /// orders and the session row, then round 1's Negotiation.
    /// </summary>
    public async Task StartGameAsync(string gameId)
    {
        if (!games.TryGetRoom(gameId, out var room) || !games.TryGet(gameId, out var lobby) || lobby.Phase != GamePhase.Lobby) return;
        var archetypes = Enum.GetValues<BotArchetype>();
        bool seeded = false;
        games.Mutate(gameId, live =>
        {
            // Two last ready calls at once must not start the game twice.
            if (live.Phase != GamePhase.Lobby || live.Countries.Count > 0) return live;
            seeded = true;
            var cfg = live.Balance;
            var players = live.Players.ToList();
            for (int i = 0; room.AiFillIn && players.Count < room.PlayerSlots; i++)
            {
                var archetype = archetypes[i % archetypes.Length];
                players.Add(NewSeat(ScriptedSeatId(), $"{archetype} Bot", cfg, archetype: archetype));
            }
            return live with
            {
                Players = players,
                Countries = SeedService.BuildCountries(cfg),
                Tracks = new WorldTracks { MarketHeat = cfg.StartingMarketHeat, Instability = cfg.StartingInstability, GeoTension = cfg.StartingGeoTension },
            };
        }, out var started, lobby);
        if (!seeded) return;
        games.SetOrders(gameId, PostNewOrders(started, new List<CountryOrder>(), Random.Shared));

        await using (var db = await dbFactory.CreateDbContextAsync())
        {
            db.GameSessions.Add(new GameSessionEntity { Id = gameId, RoomName = room.Name, Phase = GamePhase.Negotiation.ToString(), Round = 1, StartedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        await AdvanceForGameAsync(gameId, GamePhase.Lobby);
    }

    /// <summary>
    /// Advances the game one phase. With <paramref name="from"/> (a timer), only when the game is
    /// still in that phase; without it (a ready mark), only when every active player is ready
    /// in the current phase. An ending reached (e.g. by world-peace votes) ends the game at once.
    /// </summary>
    public async Task AdvanceForGameAsync(string gameId, GamePhase? from = null)
    {
        var gate = _gates.GetOrAdd(gameId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            if (!games.TryGet(gameId, out var state) || state.Phase is GamePhase.GameOver) return;
            EndingCondition? ending = null;
            if (state.Phase != GamePhase.Lobby)
            {
                var voters = games.GetOrAddVoters(gameId);
                lock (voters) ending = EndingChecker.Check(state, voters, state.Balance);
            }
            // A late call for a phase already left must not skip the next one.
            if (ending == null && (from is { } f ? f != state.Phase : !games.AreAllReady(gameId, state.Players.Select(p => p.Id))))
                return;

            RoundReport? report = null;
            GameState next;
            if (ending != null)
                games.Mutate(gameId, live => live with { Phase = GamePhase.GameOver }, out next, state);
            else if (state.Phase == GamePhase.Sales)
                games.Mutate(gameId, live => RunConsequences(gameId, live, Random.Shared, out report, out ending), out next, state);
            else
                games.Mutate(gameId, live => live with { Phase = live.Phase + 1 }, out next, state);

            games.ClearReady(gameId);
            var group = hub.Clients.Group(gameId);
            if (report != null) await group.SendAsync("RoundReport", report);
            if (ending != null)
            {
                await EndGameAsync(gameId, next, ending.Type);
                return;
            }

            long endsAt = DateTimeOffset.UtcNow.AddSeconds(TickerService.PresetSeconds(games.TryGetRoom(gameId, out var room) ? room.TimerPreset : null)).ToUnixTimeMilliseconds();
            await group.SendAsync("PhaseChanged", new PhaseChanged(next.Phase, next.Round, endsAt, games.GetActiveOrders(gameId)));
            await group.SendAsync("StateSync", new StateSync(next));
            StartBots(gameId, next, endsAt);
        }
        finally { gate.Release(); }
    }

    // The bot services take this orchestrator in their constructors, so they are resolved late.
    // They are not awaited: they call back into AdvanceForGameAsync when their seats are ready.
    private void StartBots(string gameId, GameState state, long endsAt)
    {
        var llm = services.GetRequiredService<BotPlayerService>();
        var scripted = services.GetRequiredService<ScriptedBotPlayerService>();
        _ = Task.Run(() => RunSafely(() => llm.OnPhaseStartAsync(gameId, state, state.Phase, endsAt)));
        _ = Task.Run(() => RunSafely(() => scripted.OnPhaseStartAsync(gameId, state, state.Phase, endsAt)));
    }

    private async Task RunSafely(Func<Task> run)
    {
        try { await run(); }
        catch (Exception ex) { logger.LogError(ex, "[Orchestrator] bot phase run failed"); }
    }
}
