/*
 * Runs the game end to end through the SignalR hub: HTTP room creation, a live hub connection, and
 * hub methods that return a HubResult carrying Ok or an error code. Table creates a one-seat room
 * and readies its seat. It then connects a client that logs every named broadcast as "name json"
 * into a queue and joins the game. Tests then call hub methods and check the codes. They read the
 * server's state directly through _server.Games, and they use Mutate to set up cases that would
 * otherwise take many rounds. Broadcasts arrive asynchronously, so checks on the received queue
 * poll through ServerFactory.WaitFor.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ArmsFair.Server.Hubs;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;
using Microsoft.AspNetCore.SignalR.Client;

namespace ArmsFair.Server.Tests;

public class HubTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;

    public HubTests(ServerFactory server) => _server = server;

    /// <summary>A started one-seat game and a joined hub connection that records what it receives.</summary>
    private async Task<(string GameId, string PlayerId, HubConnection Hub, ConcurrentQueue<string> Received)> Table()
    {
        var created = await _server.PostAsync("/api/rooms", new
        {
            roomName = "hub", playerSlots = 1, timerPreset = "slow", voiceEnabled = false, aiFillIn = false, isPrivate = false, username = "alice#0042",
        });
        // The creator's player id comes back from room creation and is used both to ready the seat
        // and to join the hub.
        string gameId = created.GetProperty("gameId").GetString()!, playerId = created.GetProperty("playerId").GetString()!;
        // The seat is readied over HTTP before the hub joins. Later tests expect the game to be in
        // Negotiation at that point, one ready away from Procurement.
        await _server.PostAsync($"/api/rooms/{gameId}/ready", new { playerId });
        var hub = _server.Hub();
        var received = new ConcurrentQueue<string>();
        // Handlers are registered before StartAsync so that no broadcast sent on join is missed.
        foreach (var name in new[] { "StateSync", "PhaseChanged", "OrderFilled", "PeacekeepingInvested", "CeaseFireVote", "ChatMessage", "PlayerReady", "EventFeed", "GameOver" })
            hub.On<JsonElement>(name, e => received.Enqueue(name + " " + e.GetRawText()));
        await hub.StartAsync();
        var joined = await hub.InvokeAsync<HubResult>("JoinGame", gameId, playerId);
        Assert.True(joined.Ok);
        return (gameId, playerId, hub, received);
    }

    /// <summary>
    /// Marks the seat ready, then polls the shared state until the phase reaches the expected one,
    /// and returns the hub's reply.
    /// </summary>
    private async Task<HubResult> Ready(HubConnection hub, string gameId, GamePhase expected)
    {
        var result = await hub.InvokeAsync<HubResult>("MarkReady");
        await ServerFactory.WaitFor(() => _server.Games.TryGet(gameId, out var s) && s.Phase == expected, what: expected.ToString());
        return result;
    }

    /// <summary>
    /// Rewrites every seat through the service's Mutate; in these one-seat games that is just the
    /// creator. The outcome value is discarded.
    /// </summary>
    private void Give(string gameId, Func<PlayerProfile, PlayerProfile> change) =>
        _server.Games.Mutate(gameId, s => s with { Players = s.Players.Select(change).ToList() }, out _, null!);

    /// <summary>
    /// Reads the single seat from current state and throws if the game is gone.
    /// </summary>
    private PlayerProfile Seat(string gameId) => _server.Games.TryGet(gameId, out var s) ? s.Players[0] : throw new InvalidOperationException();

    [Fact]
    public async Task Join_answers_the_phase_and_state_and_actions_need_a_join()
    {
        var (_, _, _, received) = await Table();
        // Joining must push both the state and the current phase to the new connection.
        await ServerFactory.WaitFor(() => received.Any(m => m.StartsWith("StateSync")) && received.Any(m => m.StartsWith("PhaseChanged")));

        // A connection that never called JoinGame has no game, so any action is refused with
        // NOT_JOINED.
        await using var stranger = _server.Hub();
        await stranger.StartAsync();
        Assert.Equal("NOT_JOINED", (await stranger.InvokeAsync<HubResult>("MarkReady")).Error);
    }

    [Fact]
    public async Task Procurement_buys_in_its_phase_only()
    {
        var (gameId, _, hub, _) = await Table();
        var buy = new ProcurementMessage([new(WeaponCategory.SmallArms, 4)]);
        // Right after Table the game is not yet in Procurement, so buying is refused.
        Assert.Equal("WRONG_PHASE", (await hub.InvokeAsync<HubResult>("SubmitProcurement", buy)).Error);

        Assert.True((await Ready(hub, gameId, GamePhase.Procurement)).Ok);
        Assert.True((await hub.InvokeAsync<HubResult>("SubmitProcurement", buy)).Ok);
        // Four small arms cost 12 of the 500 starting capital, 3 each.
        Assert.Equal((488, 4), (Seat(gameId).Capital, Seat(gameId).Inventory["SmallArms"]));
        Give(gameId, p => p with { Capital = 10 });
        // With 10 capital the same 12-cost purchase is refused.
        Assert.Equal("INSUFFICIENT_CAPITAL", (await hub.InvokeAsync<HubResult>("SubmitProcurement", buy)).Error);
    }

    [Fact]
    public async Task A_sale_into_a_listed_order_broadcasts_its_fill()
    {
        var (gameId, playerId, hub, received) = await Table();
        await Ready(hub, gameId, GamePhase.Procurement);
        // Two readies move the game from Negotiation through Procurement into Sales.
        await Ready(hub, gameId, GamePhase.Sales);
        Give(gameId, p => p with { Inventory = new() { ["SmallArms"] = 6 } });
        // The order asks for 10 units, so selling 6 fills it only in part.
        _server.Games.SetOrders(gameId, [new CountryOrder { OrderId = "o1", CountryIso = "POL", WeaponType = WeaponCategory.SmallArms, TotalQuantity = 10, PostedRound = 1 }]);

        // An order message with no weapon lines is refused even when it names a valid order.
        Assert.Equal("EMPTY_ORDER", (await hub.InvokeAsync<HubResult>("SubmitOrder", new SubmitOrderMessage(SaleType.Open, "POL", [], false, false, "o1"))).Error);
        var sale = new SubmitOrderMessage(SaleType.Open, "POL", [new(WeaponCategory.SmallArms, 6)], false, false, "o1");
        Assert.True((await hub.InvokeAsync<HubResult>("SubmitOrder", sale)).Ok);

        // The fill broadcast must carry the 6 units filled and the seller's id.
        await ServerFactory.WaitFor(() => received.Any(m => m.StartsWith("OrderFilled") && m.Contains("\"filled\":6") && m.Contains(playerId)));
        // Inventory is taken off on submission, before the round's consequences run.
        Assert.Equal(0, Seat(gameId).Inventory["SmallArms"]);
    }

    [Fact]
    public async Task Peacekeeping_is_funded_once_a_round()
    {
        var (gameId, _, hub, received) = await Table();
        Assert.True((await hub.InvokeAsync<HubResult>("InvestPeacekeeping")).Ok);
        Assert.Equal(475, Seat(gameId).Capital);   // the larger of 10 and 5% of 500
        await ServerFactory.WaitFor(() => received.Any(m => m.StartsWith("PeacekeepingInvested")));
        // A second investment in the same round is refused.
        Assert.Equal("PEACEKEEPING_ALREADY_USED", (await hub.InvokeAsync<HubResult>("InvestPeacekeeping")).Error);
    }

    [Fact]
    public async Task A_ceasefire_vote_activates_the_proposal_and_a_vote_without_credit_is_refused()
    {
        var (gameId, _, hub, _) = await Table();
        // Puts in a proposed ceasefire for the vote to act on.
        _server.Games.Mutate(gameId, s => s with { Ceasefires = [new CeasefireAgreement { Id = "cf1", AggressorIso = "RUS", TargetIso = "UKR", ProposedRound = 1 }] }, out _, null!);
        // Voting costs a peace credit, and the seat has none yet.
        Assert.Equal("CEASEFIRE_VOTE_REFUSED", (await hub.InvokeAsync<HubResult>("VoteCeasefire", "cf1")).Error);

        Give(gameId, p => p with { PeaceCredits = 1 });
        Assert.True((await hub.InvokeAsync<HubResult>("VoteCeasefire", "cf1")).Ok);
        Assert.True(_server.Games.TryGet(gameId, out var state));
        // With one seat at the table, its single vote makes the proposal active.
        Assert.Equal("active", state.Ceasefires.Single().Status);
        // The vote spent the only credit.
        Assert.Equal(0, state.Players[0].PeaceCredits);
    }

    [Fact]
    public async Task A_coup_is_backed_once()
    {
        var (gameId, _, hub, _) = await Table();
        // Fifty of every category ensures that the refusal on the second try comes from the
        // repeat, not from short inventory.
        Give(gameId, p => p with { Inventory = Enum.GetValues<WeaponCategory>().ToDictionary(c => c.ToString(), _ => 50) });
        Assert.True((await hub.InvokeAsync<HubResult>("BackCoup", "IRN")).Ok);
        Assert.Equal(1, Seat(gameId).CoupsBacked);
        var again = await hub.InvokeAsync<HubResult>("BackCoup", "IRN");
        // A second backing of the same coup is refused with both a code and a readable message.
        Assert.Equal(("COUP_REFUSED", "You already backed this coup."), (again.Error, again.Message));
    }

    [Fact]
    public async Task A_world_peace_vote_that_completes_the_ending_ends_the_game()
    {
        var (gameId, _, hub, received) = await Table();
        // The first vote is accepted without ending the game, and a repeat in the same round is
        // refused.
        Assert.True((await hub.InvokeAsync<HubResult>("VoteWorldPeace")).Ok);
        Assert.Equal("ALREADY_VOTED", (await hub.InvokeAsync<HubResult>("VoteWorldPeace")).Error);
        Assert.True(_server.Games.TryGet(gameId, out var s) && s.Phase == GamePhase.Negotiation);

        // A fresh round's votes, in a calm world the table has invested in.
        _server.Games.GetOrAddVoters(gameId).Clear();
        // Default tracks and a peace contribution of 100 per seat give the world-peace ending what
        // the test expects it to need.
        _server.Games.Mutate(gameId, st => st with { Tracks = new WorldTracks(), Players = st.Players.Select(p => p with { PeaceContribution = 100 }).ToList() }, out _, null!);
        Assert.True((await hub.InvokeAsync<HubResult>("VoteWorldPeace")).Ok);
        // The completing vote ends the game with a GameOver broadcast naming the world_peace
        // ending.
        await ServerFactory.WaitFor(() => received.Any(m => m.StartsWith("GameOver") && m.Contains("world_peace")));
    }

    [Fact]
    public async Task Chat_is_broadcast_and_cut_to_280_characters()
    {
        var (_, playerId, hub, received) = await Table();
        // Text made only of whitespace counts as empty.
        Assert.Equal("EMPTY_MESSAGE", (await hub.InvokeAsync<HubResult>("SendChat", "   ")).Error);
        Assert.True((await hub.InvokeAsync<HubResult>("SendChat", new string('x', 300))).Ok);
        // The broadcast text is exactly 280 characters followed by the closing quote, which shows
        // the 300-character message was cut.
        await ServerFactory.WaitFor(() => received.Any(m => m.StartsWith("ChatMessage") && m.Contains(playerId) && m.Contains(new string('x', 280) + "\"")));
    }
}
