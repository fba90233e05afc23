using ArmsFair.Server.Bots.Archetypes;
using ArmsFair.Server.Hubs;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;
using Microsoft.AspNetCore.SignalR;
using System.Text.Json;

namespace ArmsFair.Server.Services;

/// <summary>Drives every seat tagged <c>Provider == null &amp;&amp; Archetype != null</c>
/// — the per-seat scripted opponent path (the hosting player picks an archetype
/// per seat in the lobby). Decisions reuse the pure archetype <c>Decide*</c> methods and
/// apply them through the same <c>PlayerActionService.TrySubmit*</c> the human path uses
/// — same validation, same serialized game lock. Per-bot exceptions are caught inside
/// <see cref="ProcessBotAsync"/>, so the caller's try/finally back-stop never trips on bot logic.
///
/// A new service rather than an extension of <see cref="BotPlayerService"/> because the two
/// shapes don't share an execution model: scripted decisions are synchronous C# computing
/// applied order quantities, while LLM bots have gameStateJson + model I/O with its own
/// cancellation lifecycle.
///
/// Mirrors <see cref="BotPlayerService"/> for phase lifecycle: Procurement and Negotiation
/// fire immediately; Sales waits <see cref="BotPlayerService.SalesHumanHeadStart"/> for
/// humans to browse the published book.</summary>
public class ScriptedBotPlayerService
{
    /// <summary>Scripted seat ids. Control GameIds are <c>random_XXXXXXXX</c> and
    /// lobby-country GameIds are {CountryName}_{Class}_{N} — neither can collide with the
    /// LLM bot ids or the human GUIDs.</summary>
    public const string BotIdPrefix = "bot:";

    /// <summary>One per bot archetype. This service does the event/diplomacy/region work
    /// (peacekeeping, ceasefires, veto) for all of them —
    /// archetypes differ in production sizing + sale timing only.</summary>
    private static readonly IReadOnlyDictionary<BotArchetype, IArchetype> Archetypes =
        new Dictionary<BotArchetype, IArchetype>
        {
            [BotArchetype.AggressiveProfiteer] = new AggressiveProfiteer(),
            [BotArchetype.CautiousBalanced] = new CautiousBalanced(),
            [BotArchetype.PeaceBroker] = new PeaceBroker(),
            [BotArchetype.Opportunist] = new Opportunist()
        };

    private GameStateService _gameStateService;
    private PlayerActionService _playerActionService;
    private GameLogService _gameLogService;
    private PhaseOrchestrator _phaseOrchestrator;
    private TickerService _ticker;
    private IHubContext<GameHub> _hub;
    private EventFeedService _eventFeed;
    private readonly ILogger<ScriptedBotPlayerService> _logger;

    public ScriptedBotPlayerService(
        GameStateService gameStateService,
        PlayerActionService playerActionService,
        GameLogService gameLogService,
        PhaseOrchestrator phaseOrchestrator,
        TickerService ticker,
        IHubContext<GameHub> hub,
        EventFeedService eventFeed,
        ILogger<ScriptedBotPlayerService> logger)
    {
        _gameStateService = gameStateService;
        _playerActionService = playerActionService;
        _gameLogService = gameLogService;
        _phaseOrchestrator = phaseOrchestrator;
        _ticker = ticker;
        _hub = hub;
        _eventFeed = eventFeed;
        _logger = logger;
    }

    /// <summary>Runs every scripted seat's decisions for the phase, re-reading the game
    /// state after each seat so the next one sees the moves already made.</summary>
    public async Task OnPhaseStartAsync(string gameId, GameState state, GamePhase phase, long endsAtUnixMs)
    {
        // Random order — keeps the field from looking scripted seat-1-first.
        List<PlayerProfile> bots = state.Players
            .Where(p => p.Provider == null && p.Archetype != null && p.Status == "active")
            .ToList();
        // No scripted seats means nothing to run and no seat to mark ready here.
        if (bots.Count == 0) return;
        // Fisher–Yates shuffle: j is drawn from 0..i inclusive, so every ordering is equally
        // likely. With 3 bots, i=2 swaps slot 2 with one of 0..2, then i=1 swaps slot 1 with 0 or
        // 1.
        for (int i = bots.Count - 1; i > 0; i--)
        {
            int j = Random.Shared.Next(i + 1);
            (bots[i], bots[j]) = (bots[j], bots[i]);
        }

        GameState currentState = state;
        // The head start only applies when at least one seat has neither a Provider nor an
        // Archetype. A game of only bots trades at once.
        if (phase == GamePhase.Sales && state.Players.Any(p => p.Provider == null && p.Archetype == null))
        {
            // Head start for human players — scripted seats trade after the humans
            // browse the opening book.
            await Task.Delay(BotPlayerService.SalesHumanHeadStart);
            // Humans may have traded during the delay, so the first bot must start from the
            // store's state, not the snapshot passed in. If the game is gone, the older snapshot
            // stays.
            if (_gameStateService.TryGet(gameId, out GameState? late)) currentState = late;
        }

        foreach (PlayerProfile bot in bots)
        {
            await ProcessBotAsync(gameId, currentState, phase, bot);
            // Each bot's moves go to the store, so the next bot reads the store again rather than
            // reusing the state the previous bot saw.
            if (_gameStateService.TryGet(gameId, out GameState? next)) currentState = next;
        }
    }

    /// <summary>One scripted seat's decision for one phase. Per-seat exceptions are caught
    /// and logged so one bot's policy doesn't strand the others. Scripted seats hold the
    /// per-phase ready invariant (ALL ALIVE PLAYERS) like every other seat type.</summary>
    private async Task ProcessBotAsync(string gameId, GameState state, GamePhase phase, PlayerProfile bot)
    {
        // Only seats with a non-null Archetype reach here, so the null-forgiving access holds. The
        // lookup sits outside the try block.
        IArchetype archetype = Archetypes[bot.Archetype!.Value];

        try
        {
            switch (phase)
            {
                case GamePhase.Procurement:
                    DecideProcurement(gameId, state, bot, archetype);
                    break;
                case GamePhase.Sales:
                    await DecideSalesAsync(gameId, state, bot, archetype);
                    break;
                case GamePhase.Negotiation:
                    await DecideNegotiationAsync(gameId, state, bot, archetype);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Intentional catch-all: one scripted seat's decision failure must not strand the
            // other bots in the phase (the seat is marked ready right after).
            _logger.LogWarning(ex, "[ScriptedBot] decision failed for game {GameId} phase {Phase} — skipping", gameId, phase);
            _gameLogService.LogBotDecision(gameId, phase.ToString(), state.Round, bot.Username,
                "skip — exception", null, usedFallback: true, fallbackReason: ex.Message);
        }

        // Runs whether the decision succeeded, chose nothing or threw, so every scripted seat is
        // counted toward the all-ready check. A turn that outlasted its phase marks nothing, so it
        // cannot count toward the next one.
        if (_gameStateService.TryGet(gameId, out GameState? live) && live.Phase == phase)
            await MarkBotReadyAsync(gameId, bot.Id, state);
    }

    // ── Procurement ──────────────────────────────────────────────────────

    private void DecideProcurement(string gameId, GameState state, PlayerProfile bot, IArchetype archetype)
    {
        List<OrderView> views = BuildOrderViews(gameId, state);

        ProcurementMessage? chosen = archetype.DecideProcurement(state, bot, views, Random.Shared);
        // A null or empty line list is logged as a deliberate skip, not a fallback, and nothing is
        // submitted.
        if (chosen == null || chosen.Lines.Count == 0)
        {
            _gameLogService.LogBotDecision(gameId, GamePhase.Procurement.ToString(), state.Round, bot.Username,
                "skip — chose nothing", null, usedFallback: false, fallbackReason: null);
            return;
        }

        // A rejected submit is not retried. The reason and message are only recorded as the
        // fallback cause in the decision log.
        var (submitted, _, reason, message) = _playerActionService.TrySubmitProcurement(gameId, state, bot.Id, chosen);
        string chosenSummary = JsonSerializer.Serialize(chosen);
        _gameLogService.LogBotDecision(gameId, GamePhase.Procurement.ToString(), state.Round, bot.Username,
            chosenSummary, null, usedFallback: !submitted, fallbackReason: submitted ? null : $"{reason}: {message}");
    }

    /// <summary>Live view of the active orders book — unmet demand is the order's total
    /// minus the units already filled against it.</summary>
    private List<OrderView> BuildOrderViews(string gameId, GameState state) =>
        _gameStateService.GetActiveOrders(gameId)
            .Select(o => new OrderView(o, o.TotalQuantity - _gameStateService.GetOrderFilled(gameId, o.OrderId)))
            .ToList();

    // ── Sales ────────────────────────────────────────────────────────────

    /// <summary>Submit orders (or accept fills) until the archetype declines or the
    /// license's per-round cap is hit. Each iteration re-reads the orders book so quantities
    /// track demand decisions made earlier in this same loop.</summary>
    private async Task DecideSalesAsync(string gameId, GameState state, PlayerProfile bot, IArchetype archetype)
    {
        // The same cap bounds both the loop and the pending-action check below. The loop bound
        // alone would miss actions already queued for this player.
        int cap = Balance.MaxSaleActionsPerRound[bot.LicenseClass];
        int ordersSubmitted = 0;

        for (int i = 0; i < cap; i++)
        {
            // The per-player-round cap — includes accepts absorbed into a peer's pool submit.
            if (_gameStateService.CountPendingActionsForPlayer(bot.Id) >= cap) break;

            // The first pass uses the state the caller supplied. Later passes re-read it so
            // capital, stock and ceasefires reflect the previous submit.
            if (i > 0 && _gameStateService.TryGet(gameId, out GameState? refreshed))
            {
                state = refreshed;
                // The bot's profile is refreshed too. If the seat is missing from the new state,
                // the older profile is kept.
                bot = state.Players.FirstOrDefault(p => p.Id == bot.Id) ?? bot;
            }

            List<OrderView> views = BuildOrderViews(gameId, state);
            SubmitOrderMessage? msg = archetype.DecideNextSale(state, bot, views, Random.Shared);
            if (msg == null)
            {
                _gameLogService.LogBotDecision(gameId, GamePhase.Sales.ToString(), state.Round, bot.Username,
                    $"done — {ordersSubmitted} order(s) submitted this round", null,
                    usedFallback: false, fallbackReason: null);
                break;
            }

            // The bot id is passed twice, once plain and once with the prefix, so the action
            // carries a seat id that cannot match a human or LLM id.
            var (submitted, newState, reason, message) = _playerActionService.TrySubmitOrder(
                gameId, state, bot.Id, ScriptedBotPlayerService.BotIdPrefix + bot.Id, msg);
            string chosenSummary = JsonSerializer.Serialize(msg);
            _gameLogService.LogBotDecision(gameId, GamePhase.Sales.ToString(), state.Round, bot.Username,
                chosenSummary, null, usedFallback: !submitted,
                fallbackReason: submitted ? null : $"{reason}: {message}");

            // The first rejection ends the round's selling, so a refused order is not resubmitted
            // over and over up to the cap.
            if (!submitted) break;

            // The submit resolved a ceasefire — push the newer snapshot to the field.
            if (newState.Ceasefires.Count < state.Ceasefires.Count)
                await _hub.Clients.Group(gameId).SendAsync("StateSync", new StateSync(newState));

            // Broadcast the order's fill level so the observer book stays current.
            if (!string.IsNullOrEmpty(msg.OrderId)) await BroadcastOrderFilledAsync(gameId, msg.OrderId);

            // Counts only accepted submits. The count is reported in the "done" log line.
            ordersSubmitted++;
        }
    }

    /// <summary>Broadcasts an active order's current fill level and owner to the
    /// game's group.</summary>
    private async Task BroadcastOrderFilledAsync(string gameId, string orderId)
    {
        CountryOrder? order = _gameStateService.GetActiveOrders(gameId)
            .FirstOrDefault(o => o.OrderId == orderId);
        // An order that has left the active book is not broadcast, even if units were just filled
        // against it.
        if (order == null) return;
        int totalFilled = _gameStateService.GetOrderFilled(gameId, orderId);
        var (ownerId, claimedRound) = _gameStateService.GetOrderOwner(gameId, orderId);
        await _hub.Clients.Group(gameId).SendAsync("OrderFilled",
            new OrderFilledMessage(orderId, gameId, totalFilled, order.TotalQuantity, ownerId, claimedRound));
    }

    // ── Negotiation vote ─────────────────────────────────────────────────

    private async Task DecideNegotiationAsync(string gameId, GameState state, PlayerProfile bot, IArchetype archetype)
    {
        // Peace vote FIRST — a meter at or above 100% must be voted on before the bot's
        // archetype does any region work.
        float meter = EndgameMetrics.WorldPeacePercent(state.Tracks, state.Players, state.Balance);
        // Below 100% no peace vote is cast, and the bot goes straight to region work.
        if (meter >= 100f)
        {
            HashSet<string> voters = _gameStateService.GetOrAddVoters(gameId);
            bool voted;
            // The voters set is shared by every seat in the game, so Add runs under its lock. A
            // repeat Add returns false, so a seat's vote is broadcast and logged at most once.
            lock (voters) voted = voters.Add(bot.Id);
            if (voted)
            {
                await _hub.Clients.Group(gameId).SendAsync("CeaseFireVote", new { botId = bot.Id, gameId });
                _eventFeed.Publish(gameId, "ceasefire_vote",
                    $"PEACE VOTE: {(bot.CompanyName ?? bot.Username).ToUpperInvariant()} votes for world peace",
                    playerId: bot.Id);
                _gameLogService.LogBotDecision(gameId, GamePhase.Negotiation.ToString(), state.Round, bot.Username,
                    "voted WORLD PEACE (meter at 100%)", null, usedFallback: false, fallbackReason: null);

                // An ending reached by the votes ends the game before any further region
                // work in the same phase.
                EndingCondition? endResult;
                lock (voters) endResult = EndingChecker.Check(state, voters, state.Balance);
                if (endResult != null)
                {
                    // After an ending, this seat does no peacekeeping or ceasefire work, and
                    // ProcessBotAsync marks nothing, as the phase is over. The phase timer is
                    // stopped first, as on the all-ready path.
                    _ticker.CancelPhaseTimer(gameId);
                    await _phaseOrchestrator.AdvanceForGameAsync(gameId);
                    return;
                }
            }
        }

        // ── Political game ──
        if (archetype.WantsPeacekeeping(state, bot))
            await ApplyPeacekeepingAsync(gameId, bot, state.Round);

        if (archetype.WantsCeasefireVotes(state, bot))
            await ApplyCeasefireVotesAsync(gameId, bot.Id, state.Round);
    }

    /// <summary>Peacekeeping up to the license's round cap. Re-reads state each iteration —
    /// each investment moves the meter (and may carry a peace credit), affecting headroom
    /// and the completion chance of the next call.</summary>
    private async Task ApplyPeacekeepingAsync(string gameId, PlayerProfile bot, int round)
    {
        // The cap depends on license class. The loop can stop early on a skip reason.
        int cap = PeacekeepingEngine.ActionsPerRound(bot.LicenseClass);
        for (int i = 0; i < cap; i++)
        {
            // If the game disappears mid-loop, the remaining investments are dropped without a log
            // entry.
            if (!_gameStateService.TryGet(gameId, out GameState? freshState)) break;
            var (newState, pkCost, creditDropped, skipReason) =
                PeacekeepingEngine.Invest(freshState, bot.Id, freshState.Balance, Random.Shared);
            if (skipReason != null)
            {
                _gameLogService.LogBotDecision(gameId, GamePhase.Negotiation.ToString(), round, bot.Username,
                    $"peacekeeping SKIPPED ({skipReason})", null, true, skipReason.ToLowerInvariant());
                break; // meter saturated or capital exhausted — further rolls see the same state
            }
            // The store is updated before the broadcasts, so a client that re-fetches after
            // PeacekeepingInvested sees the same tracks.
            _gameStateService.Set(gameId, newState);
            await _hub.Clients.Group(gameId).SendAsync("PeacekeepingInvested",
                new { botId = bot.Id, regionId = (string?)null, tracks = newState.Tracks });
            string botName = (bot.CompanyName ?? bot.Username).ToUpperInvariant();
            _eventFeed.Publish(gameId, "peacekeeping", $"PEACEKEEPING: {botName} funds peacekeeping operations (${pkCost}M)", playerId: bot.Id);
            if (creditDropped)
                _eventFeed.Publish(gameId, "peace_credit", $"PEACE CREDIT: {botName}'s peacekeeping operation earns diplomatic goodwill", playerId: bot.Id);
            await _hub.Clients.Group(gameId).SendAsync("StateSync", new StateSync(newState));
            _gameLogService.LogBotDecision(gameId, GamePhase.Negotiation.ToString(), round, bot.Username,
                creditDropped ? $"peacekeeping funded (${pkCost}M, peace credit dropped)" : $"peacekeeping funded (${pkCost}M)", null, false, null);
        }
    }

    /// <summary>Ceasefire votes up to the tier's per-round cap. Iterates a snapshot
    /// of agreement ids and re-reads state per vote — either side's vote (host modal or bot
    /// here) can move the vote-state out from under us.</summary>
    private async Task ApplyCeasefireVotesAsync(string gameId, string botId, int round)
    {
        if (!_gameStateService.TryGet(gameId, out GameState? state)) return;
        // The ids are a snapshot. Agreements that are already proposed or active and that this bot
        // has voted on are left out, so a bot never votes twice on one agreement.
        List<string> agreementIds = state.Ceasefires
            .Where(c => (c.Status == "proposed" || c.Status == "active") && !c.Votes.Contains(botId))
            .Select(c => c.Id)
            .ToList();

        foreach (string id in agreementIds)
        {
            if (!_gameStateService.TryGet(gameId, out state)) return;
            PlayerProfile? bot = state.Players.FirstOrDefault(p => p.Id == botId);
            if (bot == null) return;
            // The cap is checked before each vote against freshly read state, since votes cast
            // earlier in this loop count toward it.
            if (CeasefireEngine.VotesUsedThisRound(state, botId)
                >= CeasefireEngine.CeasefireVoteCap(bot.LicenseClass)) break;

            var (newState, activated) = CeasefireEngine.AddVote(state, id, botId, state.Balance, Random.Shared);
            // An unchanged reference means AddVote made no change. Nothing is stored or broadcast,
            // and the next agreement is tried.
            if (ReferenceEquals(newState, state)) continue; // declined / skip / invalid
            _gameStateService.Set(gameId, newState);
            await _hub.Clients.Group(gameId).SendAsync("StateSync", new StateSync(newState));
            string botName = newState.Players.FirstOrDefault(p => p.Id == botId)?.Username ?? botId;
            _gameLogService.LogBotDecision(gameId, GamePhase.Negotiation.ToString(), round, botName,
                activated ? $"ceasefire vote: {id} (ACTIVATED)" : $"ceasefire vote: {id}", null, false, null);
        }
    }

    // ── Ready marking ────────────────────────────────────────────────────

    /// <summary>Marks the seat ready and advances the phase once every player is ready.</summary>
    private async Task MarkBotReadyAsync(string gameId, string botId, GameState state)
    {
        // The ready flag is stored before PlayerReady is sent, so clients never see a seat as
        // ready before the store does.
        _gameStateService.MarkReady(gameId, botId);
        await _hub.Clients.Group(gameId).SendAsync("PlayerReady", botId);

        // The player list comes from the snapshot this seat acted on. Seats added or removed after
        // that snapshot are not part of this check.
        var allPlayerIds = state.Players.Select(p => p.Id).ToList();
        if (_gameStateService.AreAllReady(gameId, allPlayerIds))
        {
            // The phase timer is cancelled before advancing, so it cannot fire and advance the
            // same phase a second time.
            _ticker.CancelPhaseTimer(gameId);
            await _phaseOrchestrator.AdvanceForGameAsync(gameId);
            // The ticker follows the phase the orchestrator actually reached, read back from the
            // store.
            if (_gameStateService.TryGet(gameId, out GameState? newState))
                _ticker.SetPhase(gameId, newState.Phase);
        }
    }
}
