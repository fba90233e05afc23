/*
 * Drives the room lobby end to end over HTTP against an in-process server built by ServerFactory,
 * then checks the outcome in the server's live game store (server.Games) and in the ArmsFairDb
 * database. Each test creates its own factory, so rooms, games and rows are not shared between
 * tests. Every test follows the same flow: create a room, join or ready seats, then let the server
 * start and advance the game. Once play runs on the server without further requests, the bots-only
 * and timer tests poll with ServerFactory.WaitFor.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ArmsFair.Server.Data;
using ArmsFair.Shared.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ArmsFair.Server.Tests;

public class LobbyTests
{
    /// <summary>
    /// Builds the create-room body, and the anonymous members become the JSON property names the
    /// endpoint reads, so renaming one changes the request. With the defaults, the creator takes a
    /// human seat named alice beside one aggressive bot. Passing username null gives a room whose
    /// stats rows match its bot count alone.
    /// </summary>
    private static object Room(string name, int slots = 3, bool isPrivate = false, string? username = "alice", int aggressive = 1, int cautious = 0, int peace = 0, int opportunist = 0, string timer = "fast") => new
    {
        roomName = name, playerSlots = slots, timerPreset = timer, voiceEnabled = true, aiFillIn = false, isPrivate,
        username, aggressiveBotCount = aggressive, cautiousBotCount = cautious, peaceBrokerBotCount = peace, opportunistBotCount = opportunist,
    };

    [Fact]
    public async Task Create_list_join_and_ready_start_the_game()
    {
        using var server = new ServerFactory();
        var client = server.CreateClient();
        // The response carries both the new gameId and the creator's playerId, which the ready
        // calls below need.
        var created = await server.PostAsync("/api/rooms", Room("open"));
        // The private room exists only to show that the listing leaves it out.
        await server.PostAsync("/api/rooms", Room("hidden", isPrivate: true));
        string gameId = created.GetProperty("gameId").GetString()!, alice = created.GetProperty("playerId").GetString()!;

        var listed = await client.GetFromJsonAsync<JsonElement>("/api/rooms");
        // Only the public room comes back, and its voice flag survives the round trip.
        Assert.Equal(["open"], listed.EnumerateArray().Select(r => r.GetProperty("roomName").GetString()));
        Assert.True(listed[0].GetProperty("voiceEnabled").GetBoolean());

        // Three slots hold alice, bob and the one default aggressive bot, so bob's join fills the
        // room.
        var bob = (await server.PostAsync($"/api/rooms/{gameId}/join", new { username = "bob" })).GetProperty("playerId").GetString()!;
        // The same seat again by its id; a full room and an unknown one are refused.
        Assert.Equal(bob, (await server.PostAsync($"/api/rooms/{gameId}/join", new { playerId = bob })).GetProperty("playerId").GetString());
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync($"/api/rooms/{gameId}/join", new { username = "carol" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/rooms/nope/join", new { username = "carol" })).StatusCode);

        // Readying alice alone does not start the game, but bob's ready does, so the bot seat
        // needs no ready of its own.
        Assert.False((await server.PostAsync($"/api/rooms/{gameId}/ready", new { playerId = alice })).GetProperty("started").GetBoolean());
        Assert.True((await server.PostAsync($"/api/rooms/{gameId}/ready", new { playerId = bob })).GetProperty("started").GetBoolean());

        // Starting puts the game in round 1 of Negotiation, with countries seeded, orders issued
        // and a session row written.
        Assert.True(server.Games.TryGet(gameId, out var state));
        Assert.Equal((GamePhase.Negotiation, 1), (state.Phase, state.Round));
        Assert.NotEmpty(state.Countries);
        Assert.NotEmpty(server.Games.GetActiveOrders(gameId));
        // Uses a fresh context from the registered factory to read what the server persisted.
        await using var db = await server.Services.GetRequiredService<IDbContextFactory<ArmsFairDb>>().CreateDbContextAsync();
        Assert.True(await db.GameSessions.AnyAsync(s => s.Id == gameId));
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync($"/api/rooms/{gameId}/join", new { username = "dave" })).StatusCode);
    }

    [Fact]
    public async Task A_bots_only_room_plays_to_an_ending_kept_in_the_database()
    {
        using var server = new ServerFactory();
        // Four slots are filled by one bot of each kind and no human, and the ready call with an
        // empty body is enough to start it.
        var gameId = (await server.PostAsync("/api/rooms", Room("bots", slots: 4, username: null, cautious: 1, peace: 1, opportunist: 1)))
            .GetProperty("gameId").GetString()!;
        await server.PostAsync($"/api/rooms/{gameId}/ready", new { });
        await using var db = await server.Services.GetRequiredService<IDbContextFactory<ArmsFairDb>>().CreateDbContextAsync();
        // Nothing drives the game from here, so the test polls the database until the session row
        // records an ending; 60 is the limit handed to WaitFor.
        await ServerFactory.WaitFor(() => db.GameSessions.AsNoTracking().Any(s => s.Id == gameId && s.EndingType != null), 60, "the recorded ending");
        var session = await db.GameSessions.SingleAsync(s => s.Id == gameId);
        Assert.Contains(session.EndingType, new[] { "doomsday", "world_peace" });
        Assert.Equal("GameOver", session.Phase);
        // The finished game expects one stats row per seat (four bots) and at least one audited
        // bot decision.
        Assert.Equal(4, await db.PlayerStats.CountAsync(p => p.GameId == gameId));
        Assert.True(await db.AuditLogs.AnyAsync(a => a.GameId == gameId && a.ActionType == "bot_decision"));
    }

    [Fact]
    public async Task Phase_timers_advance_and_kick_a_human_idle_for_two_phases()
    {
        using var server = new ServerFactory();
        // Two slots hold alice and the default aggressive bot, on the fast timer preset.
        var created = await server.PostAsync("/api/rooms", Room("timed", slots: 2));
        string gameId = created.GetProperty("gameId").GetString()!, alice = created.GetProperty("playerId").GetString()!;
        await server.PostAsync($"/api/rooms/{gameId}/ready", new { playerId = alice });

        // No one acts, so only the phase timer can move Negotiation on to Procurement.
        await ServerFactory.WaitFor(() => server.Games.TryGet(gameId, out var s) && s.Phase == GamePhase.Procurement, 40, "first timeout");
        // One idle phase is tolerated: alice is still active after the first timeout and is kicked
        // only after a second one.
        Assert.Equal("active", Seat(server, gameId, alice).Status);
        await ServerFactory.WaitFor(() => Seat(server, gameId, alice).Status == "kicked", 40, "idle kick");
    }

    /// <summary>
    /// Reads a seat from the live game state, and throws instead of returning a default when the
    /// game id is unknown.
    /// </summary>
    private static ArmsFair.Shared.Models.PlayerProfile Seat(ServerFactory server, string gameId, string id) =>
        server.Games.TryGet(gameId, out var s) ? s.Players.Single(p => p.Id == id) : throw new InvalidOperationException();
}
