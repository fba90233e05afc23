/*
 * SignalR hub through which a human seat acts on a game. JoinGame stores the game and player ids
 * in the connection's Items and adds the connection to the game's group. Every other call first
 * passes TryGetSeat, which reads those ids back, loads the live state and checks the seat is
 * active and, for negotiation actions, that the phase matches. State-changing engine calls run
 * inside GameStateService.Mutate so they work on the locked live state. Successful changes are
 * broadcast as StateSync and events to the whole group, and each call answers with a HubResult.
 */
using System.Security.Claims;
using ArmsFair.Server.Services;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;
using Microsoft.AspNetCore.SignalR;

namespace ArmsFair.Server.Hubs;

/// <summary>The answer to every hub call that can be refused.</summary>
public record HubResult(bool Ok, string? Error = null, string? Message = null);

/// <summary>
/// A human seat's table: each method is a thin call into the same code the bots use, checked
/// against the phase it belongs to, broadcasting what the bots' paths broadcast.
/// </summary>
public class GameHub(GameStateService games, PlayerActionService actions, PhaseOrchestrator orchestrator,
    TickerService ticker, EventFeedService eventFeed) : Hub
{
    /// <summary>
    /// Longer chat text is cut, not refused: a 300-character message goes out as its first 280
    /// characters.
    /// </summary>
    private const int MaxChatLength = 280;
    private static readonly HubResult Done = new(true);

    /// <summary>
    /// Both ids live in the per-connection Items bag and are set only by JoinGame; before that they
    /// read as null and TryGetSeat refuses with NOT_JOINED.
    /// </summary>
    private string? GameId => Context.Items.TryGetValue("gameId", out var g) ? g as string : null;
    private string? PlayerId => Context.Items.TryGetValue("playerId", out var p) ? p as string : null;

    public async Task<HubResult> JoinGame(string gameId, string playerId)
    {
        if (!games.TryGet(gameId, out var state)) return new(false, "GAME_NOT_FOUND", "Game not found.");
        // A signed-in caller is always its token's subject.
        Context.Items["gameId"] = gameId;
        // Precedence is the NameIdentifier claim, then a raw "sub" claim, and only for an
        // anonymous caller the playerId argument.
        Context.Items["playerId"] = Context.User?.FindFirstValue(ClaimTypes.NameIdentifier) ?? Context.User?.FindFirstValue("sub") ?? playerId;
        await Groups.AddToGroupAsync(Context.ConnectionId, gameId);
        // The caller alone gets the phase, round, timer end and order board first, then the full
        // state.
        await Clients.Caller.SendAsync("PhaseChanged", new PhaseChanged(state.Phase, state.Round, ticker.EndsAtUnixMs(gameId), games.GetActiveOrders(gameId)));
        await Clients.Caller.SendAsync("StateSync", new StateSync(state));
        // A late joiner catches up on the news ticker.
        foreach (var evt in eventFeed.Recent(gameId)) await Clients.Caller.SendAsync("EventFeed", evt);
        return Done;
    }

    public async Task<HubResult> SubmitProcurement(ProcurementMessage msg)
    {
        if (!TryGetSeat(out var gameId, out var playerId, out var state, out var refused)) return refused;
        var (ok, newState, error, message) = actions.TrySubmitProcurement(gameId, state, playerId, msg);
        // Only an accepted procurement is broadcast; a refusal goes back to the caller alone with
        // the engine's code and message.
        if (ok) await Clients.Group(gameId).SendAsync("StateSync", new StateSync(newState));
        return new(ok, error, message);
    }

    public async Task<HubResult> SubmitOrder(SubmitOrderMessage msg)
    {
        if (!TryGetSeat(out var gameId, out var playerId, out var state, out var refused)) return refused;
        // The player id is passed twice, once as the actor and once in the slot where the LLM bot
        // path passes a prefixed id.
        var (ok, newState, error, message) = actions.TrySubmitOrder(gameId, state, playerId, playerId, msg);
        if (!ok) return new(false, error, message);
        await Clients.Group(gameId).SendAsync("StateSync", new StateSync(newState));
        // OrderFilled is sent only when the sale named an order still on the board; it carries the
        // running filled total against the full quantity, plus the current claimant and its claim
        // round.
        var order = msg.OrderId is null ? null : games.GetActiveOrders(gameId).FirstOrDefault(o => o.OrderId == msg.OrderId);
        if (order != null)
        {
            var (ownerId, claimedRound) = games.GetOrderOwner(gameId, order.OrderId);
            await Clients.Group(gameId).SendAsync("OrderFilled",
                new OrderFilledMessage(order.OrderId, gameId, games.GetOrderFilled(gameId, order.OrderId), order.TotalQuantity, ownerId, claimedRound));
        }
        return Done;
    }

    public async Task<HubResult> InvestPeacekeeping()
    {
        if (!TryGetSeat(out var gameId, out var playerId, out var state, out var refused, GamePhase.Negotiation)) return refused;
        (GameState, int Cost, bool Credit, string? Error) result = default;
        // Mutate hands back only the new state, so cost, credit flag and error are captured from
        // inside the lambda; Invest sees the live state under the game's lock, and the TryGetSeat
        // snapshot is only the fallback.
        games.Mutate(gameId, live => (result = PeacekeepingEngine.Invest(live, playerId, live.Balance, Random.Shared)).Item1, out var newState, state);
        // Only INSUFFICIENT_CAPITAL gets a message quoting the price; any other code gets the
        // generic not-available text.
        if (result.Error != null) return new(false, result.Error, result.Error == "INSUFFICIENT_CAPITAL"
            ? $"Peacekeeping costs ${result.Cost}M. Not enough capital." : "Peacekeeping is not available to you this round.");
        await Clients.Group(gameId).SendAsync("PeacekeepingInvested", new { playerId, note = (string?)null, tracks = newState.Tracks });
        var name = SeatName(newState, playerId);
        eventFeed.Publish(gameId, "peacekeeping", $"PEACEKEEPING: {name} funds peacekeeping operations (${result.Cost}M)", playerId);
        if (result.Credit)
            eventFeed.Publish(gameId, "peace_credit", $"PEACE CREDIT: {name}'s peacekeeping operation earns diplomatic goodwill", playerId);
        await Clients.Group(gameId).SendAsync("StateSync", new StateSync(newState));
        return Done;
    }

    public async Task<HubResult> VoteCeasefire(string ceasefireId)
    {
        if (!TryGetSeat(out var gameId, out var playerId, out var state, out var refused, GamePhase.Negotiation)) return refused;
        bool changed = false;
        games.Mutate(gameId, live =>
        {
            var (next, _) = CeasefireEngine.AddVote(live, ceasefireId, playerId, live.Balance, Random.Shared);
            // A refused vote returns the very same state instance, so reference equality is the
            // only sign that the vote counted.
            changed = !ReferenceEquals(next, live);
            return next;
        }, out var newState, state);
        // AddVote gives no reason; these are the gates it applies.
        if (!changed) return new(false, "CEASEFIRE_VOTE_REFUSED",
            "Vote not accepted: no such open proposal, your vote cap is reached, or you lack the peace credit or capital fee.");
        await Clients.Group(gameId).SendAsync("StateSync", new StateSync(newState));
        return Done;
    }

    public async Task<HubResult> BackCoup(string targetIso)
    {
        if (!TryGetSeat(out var gameId, out var playerId, out var state, out var refused, GamePhase.Negotiation)) return refused;
        string? error = null;
        // The tuple deconstruction writes the engine's refusal text into the captured error, which
        // becomes the Message of COUP_REFUSED.
        games.Mutate(gameId, live =>
        {
            (var next, error) = CoupEngine.AddVote(live, targetIso, playerId, live.Balance, Random.Shared);
            return next;
        }, out var newState, state);
        if (error != null) return new(false, "COUP_REFUSED", error);
        await Clients.Group(gameId).SendAsync("StateSync", new StateSync(newState));
        return Done;
    }

    public async Task<HubResult> VoteWorldPeace()
    {
        if (!TryGetSeat(out var gameId, out var playerId, out var state, out var refused, GamePhase.Negotiation)) return refused;
        var voters = games.GetOrAddVoters(gameId);
        bool added;
        EndingCondition? ending;
        // The voter set is shared by every connection in the game, so the add and the ending check
        // see the same voters.
        lock (voters)
        {
            added = voters.Add(playerId);
            // The check pairs the state snapshot from TryGetSeat with the set that now holds this
            // vote.
            ending = EndingChecker.Check(state, voters, state.Balance);
        }
        if (!added) return new(false, "ALREADY_VOTED", "You already voted for world peace this round.");
        await Clients.Group(gameId).SendAsync("CeaseFireVote", new { playerId, gameId });
        eventFeed.Publish(gameId, "ceasefire_vote", $"PEACE VOTE: {SeatName(state, playerId)} votes for world peace", playerId);
        // A reached ending skips the remaining phase time: the timer stops and the orchestrator
        // advances at once.
        if (ending != null)
        {
            ticker.CancelPhaseTimer(gameId);
            await orchestrator.AdvanceForGameAsync(gameId);
        }
        return Done;
    }

    public async Task<HubResult> SendChat(string text)
    {
        if (!TryGetSeat(out var gameId, out var playerId, out _, out var refused)) return refused;
        // Null text counts as empty, and surrounding whitespace is dropped before the length
        // checks.
        text = text?.Trim() ?? "";
        if (text.Length == 0) return new(false, "EMPTY_MESSAGE", "Nothing to send.");
        var chat = new ChatMessage(playerId, text.Length > MaxChatLength ? text[..MaxChatLength] : text, null, false, false);
        games.AppendChat(gameId, chat);
        await Clients.Group(gameId).SendAsync("ChatMessage", chat);
        return Done;
    }

    public async Task<HubResult> MarkReady()
    {
        if (!TryGetSeat(out var gameId, out var playerId, out var state, out var refused)) return refused;
        games.MarkReady(gameId, playerId);
        await Clients.Group(gameId).SendAsync("PlayerReady", playerId);
        // AreAllReady ignores players whose status is not active, so a departed seat does not hold
        // up the table.
        if (games.AreAllReady(gameId, state.Players.Select(p => p.Id)))
        {
            // As the bots do: stop the timer, advance, then time the phase reached.
            ticker.CancelPhaseTimer(gameId);
            await orchestrator.AdvanceForGameAsync(gameId);
            // The new phase's timer is armed only if the game still exists after advancing.
            if (games.TryGet(gameId, out var updated)) ticker.SetPhase(gameId, updated.Phase);
        }
        return Done;
    }

    /// <summary>
    /// Every out value is assigned before the first return, so callers can read both ids even on
    /// refusal, with state null. Checks run in order: joined, game exists, active seat, then the
    /// optional phase.
    /// </summary>
    private bool TryGetSeat(out string gameId, out string playerId, out GameState state, out HubResult refused, GamePhase? phase = null)
    {
        gameId = GameId ?? "";
        playerId = PlayerId ?? "";
        state = null!;
        refused = new(false, "NOT_JOINED", "Call JoinGame first.");
        if (GameId is null || PlayerId is null) return false;
        if (!games.TryGet(gameId, out var found)) { refused = new(false, "GAME_NOT_FOUND", "Game not found."); return false; }
        state = found;
        var seat = state.Players.FirstOrDefault(p => p.Id == PlayerId);
        if (seat is null || seat.Status != "active") { refused = new(false, "PLAYER_NOT_FOUND", "You have no active seat in this game."); return false; }
        if (phase is { } needed && state.Phase != needed) { refused = new(false, "WRONG_PHASE", $"This can only be done during the {needed} phase."); return false; }
        return true;
    }

    private static string SeatName(GameState state, string playerId)
    {
        var p = state.Players.FirstOrDefault(x => x.Id == playerId);
        // Prefers the company name, then the username's display form, and falls back to the raw id
        // when there is no seat; the result is upper-cased, so id "ab12" shows as "AB12".
        return (p?.CompanyName ?? (p is null ? playerId : NameUtil.DisplayName(p.Username))).ToUpperInvariant();
    }
}
