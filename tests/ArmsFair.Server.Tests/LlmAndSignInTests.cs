/*
 * Checks the bots driven by a language model and the token sign-in, both against a fake of the
 * outside services. FakeOutsideServices is a class fixture that starts a real minimal web app on a
 * loopback port. It answers OpenAI-style chat completion requests from queued tool arguments and
 * serves a JWKS holding its own RSA public key. Each test builds its own ServerFactory whose
 * OpenAI and JWKS settings point at that app, so bot turns and bearer-token checks go over HTTP to
 * it. Bot tests queue answers, build a game with one language-model seat, and run one phase start
 * through BotPlayerService. They then check state, the order book, readiness and the audit log
 * entries in the database.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ArmsFair.Server.Data;
using ArmsFair.Server.Hubs;
using ArmsFair.Server.Services;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace ArmsFair.Server.Tests;

/// <summary>
/// A fake of the outside services on a loopback port: OpenAI chat completions answering each
/// forced tool with the arguments a test queued for it (or no tool call at all), and a JWKS.
/// </summary>
public sealed class FakeOutsideServices : IAsyncLifetime
{
    /// <summary>
    /// The answers are one FIFO queue per tool name. A null entry, like an empty queue, makes the
    /// fake reply with plain text and no tool call.
    /// </summary>
    public readonly ConcurrentDictionary<string, ConcurrentQueue<object?>> Answers = new();
    /// <summary>
    /// The same 2048-bit key signs test tokens and is published through the JWKS under the key id
    /// "test-key".
    /// </summary>
    public readonly RsaSecurityKey Key = new(RSA.Create(2048)) { KeyId = "test-key" };
    private WebApplication _app = null!;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the operating system pick a free port. The real address is read back after
        // StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.MapPost("/v1/chat/completions", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body);
            // The server forces one named tool per request, and the fake answers according to that
            // name.
            string tool = body!["tool_choice"]!["function"]!["name"]!.GetValue<string>();
            // Takes the next answer queued for this tool, if there is one; otherwise args stays
            // null.
            object? args = Answers.TryGetValue(tool, out var q) && q.TryDequeue(out var a) ? a : null;
            var message = args is null
                ? (object)new { role = "assistant", content = "No tool this time." }
                : new { role = "assistant", content = "ok", tool_calls = new[] { new { id = "c1", type = "function", function = new { name = tool, arguments = JsonSerializer.Serialize(args) } } } };
            return Results.Json(new { choices = new[] { new { index = 0, message } } });
        });
        // Exporting with false keeps only the public modulus and exponent, and the key id is
        // copied across so tokens' kid headers match.
        var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(new RsaSecurityKey(Key.Rsa.ExportParameters(false)) { KeyId = Key.KeyId });
        // The key is published for RS256 signature checks, the same algorithm Token signs with.
        _app.MapGet("/jwks", () => Results.Json(new { keys = new[] { new { kty = "RSA", kid = jwk.Kid, n = jwk.N, e = jwk.E, alg = "RS256", use = "sig" } } }));
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    /// <summary>
    /// Answers for a tool are consumed in the order they were queued, one per request.
    /// </summary>
    public void Queue(string tool, object? args) => Answers.GetOrAdd(tool, _ => new()).Enqueue(args);

    /// <summary>
    /// Makes a token whose subject is the given id, valid for five minutes and signed RS256 with
    /// this fixture's key.
    /// </summary>
    public string Token(string subject) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Claims = new Dictionary<string, object> { ["sub"] = subject },
        Expires = DateTime.UtcNow.AddMinutes(5),
        SigningCredentials = new SigningCredentials(Key, SecurityAlgorithms.RsaSha256),
    });

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// The fake is shared by the whole class, while each test gets its own server, disposed through
/// IDisposable.
/// </summary>
public class LlmAndSignInTests : IClassFixture<FakeOutsideServices>, IDisposable
{
    private readonly FakeOutsideServices _fake;
    private readonly ServerFactory _server;
    private readonly BotPlayerService _bots;

    public LlmAndSignInTests(FakeOutsideServices fake)
    {
        _fake = fake;
        // The key "test" only needs to be present; requests go to the fake, which never reads it.
        _server = new ServerFactory().With("OpenAI:ApiKey", "test").With("OpenAI:BaseUrl", fake.Url + "/").With("Ugs:JwksUrl", fake.Url + "/jwks");
        _bots = _server.Services.GetRequiredService<BotPlayerService>();
    }

    public void Dispose() => _server.Dispose();

    private string NewGame(GamePhase phase, Func<PlayerProfile, PlayerProfile>? seat = null)
    {
        var id = Guid.NewGuid().ToString();
        // The seat under test is a language-model seat with the id "bot:gpt1" and the ChatGpt
        // provider.
        var bot = PhaseOrchestrator.NewSeat("bot:gpt1", "GPT", BalanceConfig.FromDefaults(), BotProvider.ChatGpt);
        // A scripted seat that nothing runs here holds the phase, so no later phase's bots start.
        var hold = TestData.Player("random_hold") with { Archetype = BotArchetype.CautiousBalanced };
        // The optional hook adjusts only the language-model seat, which is always first, so tests
        // read it as Players[0].
        var state = TestData.State(phase, [seat?.Invoke(bot) ?? bot, hold], [TestData.Country("POL", 30), TestData.Country("UKR", 70)], id);
        _server.Games.Create(new GameRoom(id, "llm", 1, "slow", false, false, false, GameMode.Standard, false), state);
        // A session row for the game is stored as well; Decisions later reads audit entries
        // filtered by the same id.
        using var db = _server.Services.GetRequiredService<IDbContextFactory<ArmsFairDb>>().CreateDbContext();
        db.GameSessions.Add(new() { Id = id, Phase = phase.ToString() });
        db.SaveChanges();
        return id;
    }

    private async Task<GameState> Run(string gameId)
    {
        Assert.True(_server.Games.TryGet(gameId, out var state));
        // Runs the bots for the current phase once and waits for them. The deadline passed in is
        // one minute ahead, in Unix milliseconds.
        await _bots.OnPhaseStartAsync(gameId, state, state.Phase, DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeMilliseconds());
        // State is read again after the run, because the bot's actions replace it in the service.
        Assert.True(_server.Games.TryGet(gameId, out state));
        return state;
    }

    private List<string> Decisions(string gameId)
    {
        using var db = _server.Services.GetRequiredService<IDbContextFactory<ArmsFairDb>>().CreateDbContext();
        // Returns the raw detail JSON of every audit entry for this game, for substring checks.
        return db.AuditLogs.Where(a => a.GameId == gameId).Select(a => a.DetailJson).ToList();
    }

    [Fact]
    public async Task An_llm_bot_declares_a_doctrine_and_buys_in_procurement()
    {
        var gameId = NewGame(GamePhase.Procurement);
        _fake.Queue("submit_procurement", new { lines = new[] { new { category = "SmallArms", quantity = 5 } }, doctrine = "Sell light, sell often." });

        var state = await Run(gameId);

        // Five small arms cost 15 of the 500 starting capital, 3 each.
        Assert.Equal((485, 5), (state.Players[0].Capital, state.Players[0].Inventory["SmallArms"]));
        // After acting, the bot seat is marked ready for the phase.
        Assert.True(_server.Games.IsReady(gameId, "bot:gpt1"));
        Assert.Contains(Decisions(gameId), d => d.Contains("doctrine declared: Sell light, sell often."));
    }

    [Fact]
    public async Task An_llm_bot_sells_into_a_listed_order_until_it_answers_no_weapons()
    {
        var gameId = NewGame(GamePhase.Sales, p => p with { Inventory = new() { ["SmallArms"] = 8 } });
        // The order wants exactly 5 units, so the first answer fills it.
        _server.Games.SetOrders(gameId, [new CountryOrder { OrderId = "o1", CountryIso = "POL", WeaponType = WeaponCategory.SmallArms, TotalQuantity = 5 }]);
        _fake.Queue("submit_sales_order", new { saleType = "Open", targetCountry = "POL", weapons = new[] { new { category = "SmallArms", quantity = 5 } }, orderId = "o1" });
        // The second answer lists no weapons, which the test expects to end the bot's selling for
        // the round.
        _fake.Queue("submit_sales_order", new { saleType = "Open", targetCountry = "POL", weapons = Array.Empty<object>() });

        var state = await Run(gameId);

        // Eight units held, five sold into the order, so three remain.
        Assert.Equal(3, state.Players[0].Inventory["SmallArms"]);
        Assert.Equal(5, _server.Games.GetOrderFilled(gameId, "o1"));
        // Only the first answer produced a pending sale; the empty one added none.
        Assert.Equal(1, _server.Games.CountPendingActionsForPlayer("bot:gpt1"));
        Assert.Contains(Decisions(gameId), d => d.Contains("1 sale(s) this round"));
    }

    [Fact]
    public async Task An_llm_bot_chats_votes_and_funds_peacekeeping_in_negotiation()
    {
        // One peace credit lets the bot pay for its ceasefire vote.
        var gameId = NewGame(GamePhase.Negotiation, p => p with { PeaceCredits = 1 });
        _server.Games.Mutate(gameId, s => s with { Ceasefires = [new CeasefireAgreement { Id = "cf1", AggressorIso = "UKR", TargetIso = "POL", ProposedRound = 1 }] }, out _, null!);
        // A single chat answer carries the message, the votes and the peacekeeping choice
        // together.
        _fake.Queue("send_chat", new { message = "Hold the line.", ceasefireVotes = new[] { "cf1" }, fundPeacekeeping = true });

        var state = await Run(gameId);

        // The one vote activates the proposal.
        Assert.Equal("active", state.Ceasefires.Single().Status);
        Assert.Equal(1, state.Players[0].PeacekeepingInvestmentsTotal);
        Assert.Equal("Hold the line.", _server.Games.GetRecentChat(gameId).Single().Text);
    }

    [Fact]
    public async Task A_reply_without_a_tool_call_skips_the_decision_but_still_readies_the_seat()
    {
        // Nothing is queued, so the fake answers without any tool call.
        var gameId = NewGame(GamePhase.Procurement);

        var state = await Run(gameId);

        // Capital stays at the starting 500 because no purchase was made.
        Assert.Equal(500, state.Players[0].Capital);
        Assert.True(_server.Games.IsReady(gameId, "bot:gpt1"));
        // The skipped turn is still written to the audit log.
        Assert.Contains(Decisions(gameId), d => d.Contains("no usable response"));
    }

    [Fact]
    public async Task A_token_signed_by_a_key_from_the_jwks_makes_its_subject_the_player_id()
    {
        var client = _server.CreateClient();
        // The token is signed with the key the server fetches from the fake's JWKS.
        client.DefaultRequestHeaders.Authorization = new("Bearer", _fake.Token("signed-in-7"));
        var created = await _server.PostAsync("/api/rooms", new { roomName = "s", playerSlots = 2, timerPreset = "slow", voiceEnabled = false, aiFillIn = false, isPrivate = false, username = "sam" }, client);
        // Room creation takes the player id from the token's subject, not from the username.
        Assert.Equal("signed-in-7", created.GetProperty("playerId").GetString());

        // Over the hub the subject wins over the id the caller names.
        await using var hub = _server.Hub(_fake.Token("signed-in-7"));
        var chats = new ConcurrentQueue<ChatMessage>();
        hub.On<ChatMessage>("ChatMessage", chats.Enqueue);
        await hub.StartAsync();
        var gameId = created.GetProperty("gameId").GetString()!;
        // Joining under another id still succeeds, but the test expects the connection to act as
        // the token's subject.
        Assert.True((await hub.InvokeAsync<HubResult>("JoinGame", gameId, "someone-else")).Ok);
        Assert.True((await hub.InvokeAsync<HubResult>("SendChat", "hi")).Ok);
        // The chat is attributed to the subject, not to "someone-else".
        await ServerFactory.WaitFor(() => chats.Any(c => c.SenderId == "signed-in-7"));

        // A token from an unknown key is not a sign-in.
        var forged = new FakeOutsideServices();
        client.DefaultRequestHeaders.Authorization = new("Bearer", forged.Token("signed-in-7"));
        // A token the server cannot verify does not set the player id, so the id must differ from
        // the subject.
        var other = await _server.PostAsync("/api/rooms", new { roomName = "f", playerSlots = 2, timerPreset = "slow", voiceEnabled = false, aiFillIn = false, isPrivate = false }, client);
        Assert.NotEqual("signed-in-7", other.GetProperty("playerId").GetString());
    }
}
