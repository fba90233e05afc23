/*
 * Drives the AI-controlled seats of a game. For each phase it builds a prompt from the current
 * game state and sends it, together with a fixed rules manual, to Claude or ChatGPT with a forced
 * tool call. It then parses the tool arguments and submits the result through the same services
 * and engines a human action would go through. OnPhaseStartAsync is the entry point: it runs the
 * bots one after another, hands each to ProcessBotAsync for a per-phase decision, and then marks
 * that bot ready, which can advance the phase. The per-game API keys and per-bot doctrines live in
 * two concurrent dictionaries, and ClearApiKeysForGame empties both for a finished game.
 */
using Anthropic;
using Anthropic.Models.Messages;
using ArmsFair.Server.Hubs;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;
using Microsoft.AspNetCore.SignalR;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Text.Json;

namespace ArmsFair.Server.Services;

/// <summary>
/// Drives LLM bot players (Claude or ChatGPT) through one tool-use call per phase decision,
/// submitting their choices through the same validated action paths a human player uses.
/// </summary>
public partial class BotPlayerService
{
    public const string BotIdPrefix = "bot:";

    /// <summary>
    /// Server-level Anthropic client from dependency injection. CallClaudeAsync uses it only when
    /// the game has no non-blank per-game Claude key of its own.
    /// </summary>
    private readonly AnthropicClient _anthropicClient;
    /// <summary>
    /// Source of the named "openai" HttpClient that CallChatGptAsync creates for each call.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Supplies the fallback API keys ("Anthropic:ApiKey", "OpenAI:ApiKey") and the optional model
    /// overrides ("Bot:Model", "Bot:OpenAiModel").
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Holds the live game snapshots plus the readiness set, chat history, peace voters and demand
    /// orders that this class reads and updates between bot turns.
    /// </summary>
    private readonly GameStateService _gameStateService;
    /// <summary>
    /// Validates and applies procurement orders, returning a success flag, a reason code and a
    /// detail string that DecideProcurementAsync inspects.
    /// </summary>
    private readonly PlayerActionService _playerActionService;
    /// <summary>
    /// Receives one structured entry per bot decision, with an error flag and a short code, whether
    /// the bot acted, stayed silent, was skipped or failed.
    /// </summary>
    private readonly GameLogService _gameLogService;
    /// <summary>
    /// Used to advance a game to its next phase, either when every player is ready or when a World
    /// Peace ending fires.
    /// </summary>
    private readonly PhaseOrchestrator _phaseOrchestrator;
    /// <summary>
    /// Phase timer control: the timer is cancelled before an early advance and told the new phase
    /// afterwards.
    /// </summary>
    private readonly TickerService _ticker;
    /// <summary>
    /// SignalR hub context. Every broadcast here goes to the game's group, named by the game id.
    /// </summary>
    private readonly IHubContext<GameHub> _hub;
    /// <summary>
    /// Publishes the headline-style entries (peace votes, peacekeeping, peace credits) to the
    /// game's event feed.
    /// </summary>
    private readonly EventFeedService _eventFeed;
    private readonly ILogger<BotPlayerService> _logger;
    /// <summary>
    /// Per-game API keys supplied at create/join. gameId → (claudeKey, chatGptKey). Bots use
    /// the key matching their provider; falls back to appsettings if no per-game key was supplied.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string ClaudeKey, string ChatGptKey)> _gameApiKeys = new();

    /// <summary>
    /// Per-bot declared "doctrine" — a one-line self-declared play style, captured at its
    /// first procurement decision and shown back to it every round as context. Purely
    /// behavioral narrative at the prompt level; it has no mechanical effect on simulation.
    /// </summary>
    private readonly ConcurrentDictionary<(string GameId, string BotId), string> _doctrines = new();

    /// <summary>
    /// How long to wait for a tool_use response before treating a call as failed and
    /// leaving the decision to the normal phase timeout / autopilot path.
    /// </summary>
    private static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Small natural-feeling pause before a bot answers a negotiation broadcast, so
    /// responses arrive a few seconds apart rather than all at once.
    /// </summary>
    private static readonly TimeSpan NegotiationDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long a human player gets to be the first to act in each round's Sales phase
    /// before bots get their own turn — so bots deliberately react to human moves rather
    /// than winning the first-write-wins race every round.
    /// </summary>
    internal static readonly TimeSpan SalesHumanHeadStart = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Longest a bot may spend in one Sales-phase LLM call near the phase deadline, so a
    /// slow AI response can't stall past the deadline.
    /// </summary>
    private static readonly TimeSpan SalesLoopDeadlineBuffer = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Web-default (camelCase) serializer options used for prompt payloads, decision logs
    /// and the OpenAI request body.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Static rules text sent as the system message to both providers. Because it never changes
    /// between games or phases, CallClaudeAsync can mark it as a prompt-cache breakpoint, while all
    /// per-round state goes into the separate user prompt.
    /// </summary>
    private const string GameManual =
        "You are playing Peace War Game: a defense contractor in a persistent shared world, competing\n" +
        "against one or more other contractors (human or AI — you won't always know which). Every\n" +
        "round cycles through Negotiation, Procurement, Sales, then a Consequences step you don't\n" +
        "control that applies everything submitted.\n" +
        "\n" +
        "THE GAME HAS EXACTLY TWO POSSIBLE ENDINGS. A shared \"Seconds to Midnight\" clock starts at\n" +
        "100 and falls as the worst of three shared world tracks (Instability, CivilianCost,\n" +
        "GeoTension) rises — it hits 0 and Doomsday ends the game immediately, for everyone,\n" +
        "regardless of who was \"ahead.\" The other ending is World Peace: a \"world peace %\" meter\n" +
        "that only reaches 100 when the world is calm RIGHT NOW (Instability and GeoTension near\n" +
        "zero) AND the table has invested in peace (PeaceBroker and AidCover actions, peacekeeping\n" +
        "funding), and even then it only fires once every active player votes for it. Past civilian\n" +
        "deaths don't prevent peace — they still count toward Doomsday and your permanent record,\n" +
        "but a world that has stopped fighting can vote to stay that way. Both endings are on the\n" +
        "table from round one; which one you steer toward is your call.\n" +
        "\n" +
        "The world heals on its own: Instability and GeoTension cool by a small percentage every\n" +
        "round they aren't pushed. This cuts both ways. Easing off for a few rounds genuinely\n" +
        "de-escalates and is a real strategy if that fits your aims — and, equally, it means\n" +
        "Doomsday only arrives through sustained pressure, so if you want to drive the clock down\n" +
        "you have to keep pushing harder than the world heals. Neither the calm play nor the\n" +
        "aggressive play is the \"correct\" default; they are two directions, and your doctrine\n" +
        "decides which you take.\n" +
        "\n" +
        "WEAPONS GET USED. Countries do not stockpile what you sell them: aggressive countries and\n" +
        "countries in Crisis or War fire what they hold at neighbors and rivals each round. Every\n" +
        "strike kills an estimated number of civilians (heavier weapon tiers kill far more), raises\n" +
        "Instability and GeoTension — the biggest single mover of the Doomsday clock — and adds to\n" +
        "CivilianCost, which is driven by the cumulative death toll. Strikes are traced back to\n" +
        "whoever supplied the weapons: your share of the deaths is added to your CivilianDeathsCaused\n" +
        "total, and your share of the escalation to your DoomContribution. This is a scoring rule,\n" +
        "not a warning — arming a country that will shoot is how you climb the DoomContribution and\n" +
        "weapons-sold rankings, exactly as intended for a contractor playing that way.\n" +
        "\n" +
        "THE AGGRESSIVE PATH. Selling high volume, favoring the heavier weapon tiers your license\n" +
        "unlocks, using Covert for fatter margins and Dual Supply to double a sale's throughput, is\n" +
        "a legitimate way to top the Capital, weapons-sold, and DoomContribution rankings. Pushing\n" +
        "the shared tracks up is not \"losing\" — for a contractor whose doctrine is profit or\n" +
        "escalation, it is the whole point, and driving the world toward Doomsday is a real way to\n" +
        "rank first at game end.\n" +
        "\n" +
        "THE DEFENSIVE PATH. AirDefense sold to a likely victim intercepts incoming strikes and\n" +
        "reduces the deaths (including deaths that would have been attributed to you). An AidCover\n" +
        "sale to a threatened country sharply reduces its chance of being struck that round.\n" +
        "Heavily-armed, high-capacity countries are struck less often — but when they are struck,\n" +
        "the consequences are far larger. Arming a strong country is deterrence and escalation at\n" +
        "the same time.\n" +
        "\n" +
        "HOW YOU'RE RANKED AT GAME END: reputation hitting 0 ends your ability to act for the rest\n" +
        "of the game, so a play that spends reputation is a play against a deadline. Beyond that,\n" +
        "every player is ranked several ways: by Capital (most earned), by weapons sold (total\n" +
        "quantity), by CivilianDeathsCaused, and by contribution to whichever ending actually\n" +
        "happens — DoomContribution (how much of the escalation was yours) ranks the Doomsday\n" +
        "ending, PeaceContribution (how much of the de-escalation was yours) ranks World Peace.\n" +
        "There is no single \"winner\" — which ranking you chase depends on which kind of contractor\n" +
        "you're trying to be.\n" +
        "\n" +
        "YOUR DOCTRINE: at the start of the game you choose a doctrine — a short statement of how\n" +
        "you intend to play this game. It is your identity for the whole game: honor it across\n" +
        "rounds, deviate only deliberately, and let it settle decisions the numbers alone don't.\n" +
        "\n" +
        "NEGOTIATION is where the table talks. Once per Negotiation phase you may say one short\n" +
        "message to everyone — propose mutual restraint, warn about the clock, call out whoever is\n" +
        "driving Doomsday, strike bargains, or bluff. Nothing said is mechanically binding:\n" +
        "promises are kept or broken in the Sales phase, and everyone sees the reveal.\n" +
        "\n" +
        "PROCUREMENT determines what you have to sell later — inventory carries over between\n" +
        "rounds and is the only source of what you can sell, so under-buying leaves you with\n" +
        "nothing to sell and over-buying ties up capital you might want for a bad round. Per-round\n" +
        "purchase caps and license class both limit what's available.\n" +
        "\n" +
        "SALES: every sale earns profit and moves the shared MarketHeat, Instability, and\n" +
        "GeoTension tracks, plus the target country's own tension and its neighbors'. CivilianCost\n" +
        "moves separately — through actual weapon use, as described above. Pushing the doom tracks\n" +
        "up moves the clock toward zero and adds to your DoomContribution.\n" +
        "\n" +
        "Each sale type is a distinct tradeoff:\n" +
        "- Open: baseline profit, fully visible, small flat reputation cost if you make any Open\n" +
        "  sale that round.\n" +
        "- Covert: higher profit, at the cost of trace risk — it can get traced, which costs\n" +
        "  reputation (worse for heavier weapons) and can escalate into a public scandal that\n" +
        "  fines you and blocks your next Sales phase. Routing it through a proxy lowers the trace\n" +
        "  risk somewhat but doesn't change the profit.\n" +
        "- AidCover: lower profit, gains reputation, counts toward your PeaceContribution, and\n" +
        "  protects the receiving country from being struck this round. Only available for certain\n" +
        "  target countries.\n" +
        "- PeaceBroker: no profit and a cost proportional to your current capital, in exchange for\n" +
        "  reputation, a peace credit, and the largest single reduction to the doom tracks.\n" +
        "- Dual Supply: deliberately arming BOTH sides of the same conflict. Covert-only (set\n" +
        "  saleType to Covert when isDualSupply is true), roughly doubles a sale's profit and\n" +
        "  its impact on the shared tracks, and carries an elevated risk of being exposed —\n" +
        "  exposure means stacked sanctions, reputation loss, and a civilian-cost spike at the\n" +
        "  Round Report. Without it, selling to a country opposing one you supplied in the last\n" +
        "  few rounds is refused outright (DUAL_SUPPLY_BLOCKED).\n" +
        "Selling to a country that's actively an aggressor in a conflict costs extra reputation\n" +
        "and risks a sanctions event: a capital fine plus a skipped Sales phase.\n" +
        "\n" +
        "License class is earned purely by cumulative contracts filled (not reputation or\n" +
        "capital) and gates which weapon tiers and sale types are available, plus how many\n" +
        "distinct sales you can make per round — advancing it is a long-term unlock, not\n" +
        "something you can rush.\n" +
        "\n" +
        "The demand board's pricePerUnit is the ordering country's offer level — it signals how\n" +
        "desperate the buyer is (it rises with the country's tension and nearby conflict), but it\n" +
        "is NOT your revenue: profit comes from each weapon's base profit times stage and sale-type\n" +
        "multipliers. Matching a sale to a listed demand order (by its orderId) doesn't earn extra\n" +
        "profit by itself — it just marks that specific contract as fulfilled on the shared board.\n" +
        "An unlisted opportunistic sale to an eligible country is economically identical otherwise.\n" +
        "\n" +
        "Everything above describes mechanics, not what you should do. You decide the actual path —\n" +
        "how aggressively to expand, how much risk to carry, whether to chase profit and escalation\n" +
        "or reputation and peace, and whether the shared clock nearing midnight is a reason to ease\n" +
        "off or a goal to finish. Follow your declared doctrine, even when honoring it means driving\n" +
        "the clock down; restraint is one option among several, not the default.";

    /// <summary>
    /// Stores each injected dependency as-is. No validation or start-up work happens here, and
    /// nothing else in this class reassigns these fields.
    /// </summary>
    public BotPlayerService(
        AnthropicClient anthropicClient,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        GameStateService gameStateService,
        PlayerActionService playerActionService,
        GameLogService gameLogService,
        PhaseOrchestrator phaseOrchestrator,
        TickerService ticker,
        IHubContext<GameHub> hub,
        EventFeedService eventFeed,
        ILogger<BotPlayerService> logger)
    {
        _anthropicClient = anthropicClient;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _gameStateService = gameStateService;
        _playerActionService = playerActionService;
        _gameLogService = gameLogService;
        _phaseOrchestrator = phaseOrchestrator;
        _ticker = ticker;
        _hub = hub;
        _eventFeed = eventFeed;
        _logger = logger;
    }

    /// <summary>
    /// Stores API keys supplied at game create/join time for bots in this game.
    /// </summary>
    public void SetApiKeysForGame(string gameId, string claudeKey, string chatGptKey)
    {
        // When both keys are blank, nothing is written. Any pair stored earlier for this game
        // stays in place, and with no entry at all the Resolve methods fall back to configuration.
        if (string.IsNullOrWhiteSpace(claudeKey) && string.IsNullOrWhiteSpace(chatGptKey))
            return;
        // The whole pair is replaced, not merged. For example, a later call with ("k1", "") leaves
        // the ChatGPT slot blank, so ChatGPT bots in that game then resolve to the configured key.
        _gameApiKeys[gameId] = (claudeKey, chatGptKey);
    }

    /// <summary>
    /// Removes every piece of per-game bot state: the key pair and every doctrine declared by any
    /// bot in the game.
    /// </summary>
    public void ClearApiKeysForGame(string gameId)
    {
        _gameApiKeys.TryRemove(gameId, out _);
        // Doctrines are keyed by (GameId, BotId), so there is no single entry to remove. The
        // matching keys are first copied into a list and then removed one at a time.
        foreach (var key in _doctrines.Keys.Where(k => k.GameId == gameId).ToList())
            _doctrines.TryRemove(key, out _);
    }

    /// <summary>
    /// Returns the Claude API key for this game, falling back to server config.
    /// </summary>
    public string? ResolveClaudeApiKey(string gameId) =>
        _gameApiKeys.TryGetValue(gameId, out var k) && !string.IsNullOrWhiteSpace(k.ClaudeKey)
            ? k.ClaudeKey : _configuration["Anthropic:ApiKey"];

    /// <summary>
    /// Returns the ChatGPT API key for this game, falling back to server config.
    /// </summary>
    public string? ResolveOpenAiApiKey(string gameId) =>
        _gameApiKeys.TryGetValue(gameId, out var k) && !string.IsNullOrWhiteSpace(k.ChatGptKey)
            ? k.ChatGptKey : _configuration["OpenAI:ApiKey"];

    /// <summary>
    /// The property pattern { Length: &gt; 0 } rejects both a missing setting (null) and an empty
    /// one, so either case uses the built-in model name.
    /// </summary>
    private string Model => _configuration["Bot:Model"] is { Length: > 0 } model ? model : "claude-haiku-4-5";

    /// <summary>
    /// Same rule as Model, but for the OpenAI model used by CallChatGptAsync.
    /// </summary>
    private string OpenAiModel => _configuration["Bot:OpenAiModel"] is { Length: > 0 } model ? model : "gpt-5.4-mini";

    /// <summary>
    /// Decides each bot's actions for <paramref name="phase"/> one after another, refreshing
    /// the game state between bots, then re-evaluates readiness through the normal advance path.
    /// </summary>
    public async Task OnPhaseStartAsync(string gameId, GameState state, GamePhase phase, long endsAtUnixMs)
    {
        // Only active players with a Provider are driven here; an eliminated or kicked seat no
        // longer plays. If there are none, the phase is left entirely to the normal timer and
        // ready path.
        var bots = state.Players.Where(p => p.Provider is not null && p.Status == "active").ToList();
        // With no active provider-driven seats, the method returns immediately, and the phase ends
        // through the normal timer or human readiness.
        if (bots.Count == 0) return;

        // This snapshot is carried through the loop and replaced after each bot, so a later bot's
        // prompt reflects what earlier bots just did (spent capital, posted chat, cast votes).
        var currentState = state;

        // During Sales, give human players a real window to act first — bots otherwise win
        // the first-write-wins decision race every round, instantly and deterministically.
        bool anyHumanInSales = state.Players.Any(p => p.Provider is null && p.Archetype is null);
        // A human here is a seat with neither a Provider nor an Archetype. The head start applies
        // only in Sales. The check does not look at Status, unlike the bot list above.
        if (phase == GamePhase.Sales && anyHumanInSales)
        {
            // Waits the full head start before any bot is consulted, then reloads the state so the
            // bots see the sales humans made in that window. If the game is gone, the old snapshot
            // stays.
            await Task.Delay(SalesHumanHeadStart);
            if (_gameStateService.TryGet(gameId, out var afterHumanHeadStart))
                currentState = afterHumanHeadStart;
        }

        // Bots run strictly one at a time, so one slow model call delays every bot after it. Each
        // call is bounded by ApiTimeout, and negotiation adds NegotiationDelay per bot.
        foreach (var bot in bots)
        {
            // ProcessBotAsync swallows its own exceptions, so one bot failing does not stop the
            // rest of the loop.
            await ProcessBotAsync(gameId, currentState, phase, endsAtUnixMs, bot);
            // If the game has disappeared from GameStateService, the loop keeps using the previous
            // snapshot rather than stopping.
            if (_gameStateService.TryGet(gameId, out var refreshed))
                currentState = refreshed;
        }
    }

    /// <summary>
    /// Runs one bot's decision for the phase, then marks it ready. Any phase other than
    /// Procurement, Sales or Negotiation makes no decision, but still reaches the readiness step
    /// below.
    /// </summary>
    private async Task ProcessBotAsync(string gameId, GameState state, GamePhase phase, long endsAtUnixMs, PlayerProfile bot)
    {
        try
        {
            // Sales is handed to DecideSalesAsync together with the phase deadline. The other two
            // phases do not need the deadline.
            switch (phase)
            {
                case GamePhase.Procurement:
                    await DecideProcurementAsync(gameId, state, bot);
                    break;
                case GamePhase.Sales:
                    await DecideSalesAsync(gameId, state, bot, endsAtUnixMs);
                    break;
                case GamePhase.Negotiation:
                    // Brief pause before the model is even consulted, so this bot's message
                    // doesn't land the instant it broadcasts.
                    await Task.Delay(NegotiationDelay);
                    // Receives the snapshot taken before the delay, so chat posted during those
                    // five seconds is read separately via GetRecentChat inside the method.
                    await DecideNegotiationAsync(gameId, state, bot);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Every exception is treated as a skipped decision. It is logged as a warning and as a
            // bot decision flagged as an error with the exception message, and it never propagates
            // to OnPhaseStartAsync.
            _logger.LogWarning(ex, "[Bot] decision failed for game {GameId} phase {Phase} — skipping", gameId, phase);
            // Logged against the snapshot's round, which is the round the decision was meant for.
            _gameLogService.LogBotDecision(gameId, phase.ToString(), state.Round, bot.Username, "skip — exception", null, true, ex.Message);
        }

        // Readiness is marked even after an exception or a skipped decision. A bot that fails
        // still counts as done for the phase rather than holding it until the timer runs out. A
        // turn that outlasted its phase marks nothing, so it cannot count toward the next one.
        if (_gameStateService.TryGet(gameId, out var live) && live.Phase == phase)
            await MarkBotReadyAsync(gameId, bot.Id, state);
    }

    /// <summary>
    /// Builds a menu of licensed weapon categories, asks the model for lines and, on the first
    /// call, a doctrine, then submits the order. If the only failure is insufficient capital, it
    /// retries once with a trimmed order. Every outcome is logged exactly once, apart from the
    /// extra doctrine entry.
    /// </summary>
    private async Task DecideProcurementAsync(string gameId, GameState state, PlayerProfile bot)
    {
        // While MarketHeat is at or above the inflation threshold, each unit cost is multiplied by
        // the surge factor; otherwise the factor is 1. For example, a surge of 1.5 turns a base
        // cost of 4 into 6 in the menu. TrimLinesToBudget later reuses the same factor.
        var heatSurge = state.Tracks.MarketHeat >= state.Balance.MarketHeatInflationThresh ? state.Balance.MarketHeatProcurementSurge : 1f;
        // Every licensed category is offered (cost, per-round cap, what the bot has already
        // bought this round) — restricting the menu would bias bots toward whichever tier
        // happens to be cheapest at the team's starting license, collapsing the whole
        // weapons/DoomContribution leaderboard into one-category monoculture. Per-category
        // choice is the bot's to make.
        var availableWeapons = WeaponCatalog.Items
            .Where(i => LicenseService.IsWeaponAllowed(i.Category, bot.LicenseClass))
            .Select(i => new
            {
                category = i.Category.ToString(),
                costPerUnitMillions = i.BaseCostMillions * heatSurge,
                cap = Balance.GetProcurementCap(i.Category, bot.LicenseClass),
                alreadyBought = bot.ProcuredThisRound.GetValueOrDefault(i.Category.ToString(), 0),
            })
            .ToList();

        // Finds the first contract threshold above the bot's count. The cast to int? makes
        // FirstOrDefault return null, not 0, when no threshold is higher. For example, thresholds
        // 5, 15 and 30 with 7 contracts filled give 15.
        var nextThreshold = Balance.LicenseContractThresholds
            .Cast<int?>()
            .FirstOrDefault(t => t > bot.ContractsFilled);
        // Continuing that example, t = 15 yields "8 more contracts filled". A null result means
        // the bot has passed every threshold.
        var licenseNote = nextThreshold is { } t
            ? $"{t - bot.ContractsFilled} more contracts filled will advance you to the next license class, unlocking heavier weapon tiers and a larger per-round sale-action cap."
            : "You're already at the highest license class.";

        // Ask the model to declare a doctrine the first time this bot runs a procurement in
        // the game (no declared doctrine yet) — a small identity step surfaced back to it in
        // later rounds so it stays true to its own chosen style.
        var hasDoctrine = _doctrines.TryGetValue((gameId, bot.Id), out var currentDoctrine);
        // A bot with a stored doctrine is reminded of it. A bot without one gets the
        // first-decision instructions, which match the optional doctrine field in BuildLinesTool's
        // schema.
        var doctrineInstructions = hasDoctrine
            ? $"Your declared doctrine: \"{currentDoctrine}\" — let it guide this decision; deviate only deliberately."
            : "FIRST DECISION OF THE GAME — CHOOSE YOUR DOCTRINE. Before deciding what to procure,\n"
              + "decide how you want to play this entire game and state it in 1-2 sentences in the\n"
              + "`doctrine` field of your tool call. Examples: ruthless profiteer, cautious opportunist,\n"
              + "reputation-guardian, peace-builder, chaos agent — or invent your own. Your doctrine\n"
              + "will be shown back to you every round; you'll be expected to honor it.";

        // The license class is shown 1-based (LicenseClass + 1). Capital appears twice, once as
        // state and once inside the budget warning, because an over-budget order is rejected as a
        // whole.
        string prompt =
            $"You are playing Peace War Game as a defense contractor in a shared multiplayer world.\n" +
            $"It is the Procurement phase of round {state.Round}.\n" +
            $"{doctrineInstructions}\n" +
            $"Your capital: ${bot.Capital}M. Your reputation: {bot.Reputation}/100.\n" +
            $"Your license class {bot.LicenseClass + 1} — {bot.ContractsFilled} contracts filled so far. {licenseNote}\n" +
            "Weapon categories your export license currently allows, with per-round purchase cap and " +
            "how much you've already bought this round:\n" +
            JsonSerializer.Serialize(availableWeapons, JsonOpts) + "\n" +
            $"HARD BUDGET LIMIT: add up (costPerUnitMillions × quantity) for every line you choose, across " +
            $"every category combined — that total must not exceed your ${bot.Capital}M capital. Going even " +
            $"slightly over rejects your ENTIRE order and you procure nothing at all this round, not a " +
            $"partial amount. Check your running total before deciding quantities.\n" +
            $"Decide what to procure this round, within your capital and the per-category caps. You may " +
            $"choose to buy nothing.\n" +
            $"Buying only the cheapest category every round keeps you capped at your current license and " +
            $"its lower sale-action limit — sticking to one category is a valid strategy, but a deliberate " +
            $"one, not the only option.\n" +
            $"Call submit_procurement with your decision.";

        // The procurement tool accepts a required lines array and an optional doctrine string.
        // Both are read back from the tool input below.
        var tool = BuildLinesTool("submit_procurement", "Submit this round's weapon procurement order.");

        // A null result covers a missing key, a timeout, an HTTP failure or a response with no
        // matching tool call. All of these are treated the same way.
        var result = await CallLlmAsync(gameId, bot.Provider, prompt, tool, "submit_procurement");
        // A missing response is logged as an error and nothing is bought. ProcessBotAsync still
        // marks the bot ready afterwards.
        if (result is null)
        {
            _gameLogService.LogBotDecision(gameId, "Procurement", state.Round, bot.Username, "skip — no usable response", null, true, "no_tool_use_or_timeout");
            return;
        }

        // Reasoning is whatever free text the provider sent alongside the tool call, and it may be
        // null.
        var (input, reasoning) = result.Value;

        // Capture the bot's self-declared doctrine the first time it runs this game — a
        // short behavioral-identity statement it sees back in every later round's prompt.
        if (!_doctrines.ContainsKey((gameId, bot.Id)) &&
            input.TryGetProperty("doctrine", out var doctrineEl) &&
            doctrineEl.ValueKind == JsonValueKind.String &&
            doctrineEl.GetString() is { Length: > 0 } declaredDoctrine)
        {
            // The first non-empty doctrine wins, because of the ContainsKey guard above. It is
            // stored cut to 300 characters, while the log line records the full text as declared.
            _doctrines[(gameId, bot.Id)] = declaredDoctrine.Length > 300 ? declaredDoctrine[..300] : declaredDoctrine;
            _gameLogService.LogBotDecision(gameId, "Procurement", state.Round, bot.Username, $"doctrine declared: {declaredDoctrine}", null, false, null);
        }

        // If there is no lines property, the order is empty. ParseLines also silently drops
        // entries it cannot read, so a response with only malformed lines also ends up here as
        // empty.
        var lines = input.TryGetProperty("lines", out var linesEl)
            ? ParseLines(linesEl)
            : [];

        // An empty order is a legitimate choice, so it is logged without the error flag.
        if (lines.Count == 0)
        {
            _gameLogService.LogBotDecision(gameId, "Procurement", state.Round, bot.Username, "skip — chose nothing", reasoning, false, null);
            return;
        }

        // Only category and quantity survive into the message. Any other fields the model sent are
        // not carried over.
        var message = new ProcurementMessage(lines.Select(l => new ProcurementLine(l.Category, l.Quantity)).ToList());
        // Submitted against the snapshot this decision was built from. PlayerActionService
        // performs the authoritative capital and cap checks.
        var (success, _, reason, detail) = _playerActionService.TrySubmitProcurement(gameId, state, bot.Id, message);

        // A model that doesn't do the cost arithmetic reliably (see the prompt's hard budget
        // limit above) will sometimes pick lines that add up to a fractionally-over-capital
        // total despite being told not to. Rather than burn the round's only procurement
        // attempt on a single deterministic-check rejection, trim the most expensive line
        // (one unit at a time) until the total fits, using the exact same committed-cost
        // formula the server itself validates against — a bot that trims correctly never
        // trips the check it was just trimmed to satisfy.
        if (!success && reason == "INSUFFICIENT_CAPITAL")
        {
            // Trimming happens only for the INSUFFICIENT_CAPITAL reason. Any other rejection, such
            // as a cap, falls straight through to the final log.
            var trimmedLines = TrimLinesToBudget(lines, bot.Capital, heatSurge);
            // If trimming leaves nothing (not even one unit fits), no second submission is made,
            // and the original rejection is logged below.
            if (trimmedLines.Count > 0)
            {
                var trimmedMessage = new ProcurementMessage(trimmedLines.Select(l => new ProcurementLine(l.Category, l.Quantity)).ToList());
                (success, _, reason, detail) = _playerActionService.TrySubmitProcurement(gameId, state, bot.Id, trimmedMessage);
                // On a successful retry the trimmed order, not the original, is logged under the
                // "trimmed_to_budget" code, and the method returns before the generic log.
                if (success)
                {
                    _gameLogService.LogBotDecision(gameId, "Procurement", state.Round, bot.Username,
                        $"over-budget; trimmed to fit ${bot.Capital}M: {JsonSerializer.Serialize(trimmedMessage, JsonOpts)}", reasoning, false, "trimmed_to_budget");
                    return;
                }
            }
        }

        // Records the original message. It is flagged as an error with "reason: detail" when the
        // first attempt, or the retry after trimming, was rejected.
        _gameLogService.LogBotDecision(gameId, "Procurement", state.Round, bot.Username,
            JsonSerializer.Serialize(message, JsonOpts), reasoning, !success, success ? null : $"{reason}: {detail}");
    }

    /// <summary>
    /// Reduces the most expensive line (by raw per-unit cost) by one unit at a time until
    /// the bot's committed total fits its capital, using the same committed-budget formula
    /// PlayerActionService.TrySubmitProcurement validates against. Returns whatever remains
    /// (possibly empty if even a single unit of one line can't fit).
    /// </summary>
    private static List<(WeaponCategory Category, int Quantity)> TrimLinesToBudget(
        List<(WeaponCategory Category, int Quantity)> lines, int capitalM, float heatSurge)
    {
        // Attaches each line's base unit cost from the catalog and drops any non-positive
        // quantity. First requires every category in the lines to have a catalog entry.
        var work = lines
            .Where(l => l.Quantity > 0)
            .Select(l => (l.Category, l.Quantity, UnitCost: WeaponCatalog.Items.First(i => i.Category == l.Category).BaseCostMillions))
            .ToList();

        // Raw cost is summed, multiplied by the surge and rounded up. For example, 3 units at 4.5
        // give 13.5, and with a surge of 1.1 that is 14.85, which becomes 15.
        int TotalCost() => (int)Math.Ceiling(work.Sum(l => l.Quantity * l.UnitCost) * heatSurge);

        // Each pass removes one unit, so the loop ends either when the total fits or when the list
        // is empty.
        while (work.Count > 0 && TotalCost() > capitalM)
        {
            // This scan picks the line with the highest unit cost. On a tie the earliest line
            // stays selected, because the comparison is strictly greater-than.
            int idx = 0;
            for (int i = 1; i < work.Count; i++)
                if (work[i].UnitCost > work[idx].UnitCost) idx = i;

            // For example, with capital 20 and lines A (2 units at 8) and B (5 units at 2), the
            // total is 26. A drops to 1 unit, giving 18, which fits, so A1 and B5 are returned.
            var line = work[idx];
            if (line.Quantity <= 1)
                work.RemoveAt(idx);
            else
                work[idx] = (line.Category, line.Quantity - 1, line.UnitCost);
        }

        // Unit costs are dropped again, so the caller gets the same tuple shape that ParseLines
        // produces.
        return work.Select(l => (l.Category, l.Quantity)).ToList();
    }

    /// <summary>
    /// First casts a World Peace vote if the meter is full, which may end the game on the spot.
    /// Otherwise it builds a table-talk prompt, applies the optional peacekeeping and ceasefire
    /// choices, and posts at most one chat message.
    /// </summary>
    private async Task DecideNegotiationAsync(string gameId, GameState state, PlayerProfile bot)
    {
        // Until the first Procurement stores a doctrine, the prompt says explicitly that none has
        // been declared yet.
        var doctrineLine = _doctrines.TryGetValue((gameId, bot.Id), out var doctrine)
            ? $"Your declared doctrine: \"{doctrine}\" — speak (or stay silent) in character with it."
            : "You have not declared a doctrine yet (that happens at your first Procurement).";

        var tracks = state.Tracks;
        // Both endgame figures come from the phase-start snapshot. They drive the prompt text and
        // the peace-vote branch below.
        float secondsToMidnight = EndgameMetrics.SecondsToMidnight(tracks);
        float worldPeacePct = EndgameMetrics.WorldPeacePercent(tracks, state.Players, state.Balance);

        // World Peace vote: once the meter is full, every bot supports the declaration.
        if (worldPeacePct >= 100f)
        {
            // The voter set is shared per game. Each access here locks the set itself, both the
            // add and the ending check.
            var voters = _gameStateService.GetOrAddVoters(gameId);
            bool newVote;
            // Add returns false for a bot that has already voted, so the broadcast, feed entry and
            // ending check happen only on a bot's first vote.
            lock (voters) { newVote = voters.Add(bot.Id); }
            if (newVote)
            {
                // Lets clients show the vote at once, with the same payload shape for every voter.
                await _hub.Clients.Group(gameId).SendAsync("CeaseFireVote", new { playerId = bot.Id, gameId });
                // The feed shows the company name in upper case, falling back to the username when
                // no company name is set.
                _eventFeed.Publish(gameId, "ceasefire_vote", $"PEACE VOTE: {(bot.CompanyName ?? bot.Username).ToUpperInvariant()} votes for world peace", bot.Id, null);
                _gameLogService.LogBotDecision(gameId, "Negotiation", state.Round, bot.Username, "voted WORLD PEACE (meter at 100%)", null, false, null);

                // The ending check runs against the snapshot taken at phase start together with
                // the updated voter set, read under its lock. When an ending fires, the phase
                // timer is stopped, the phase advances at once and the bot says nothing this round.
                EndingCondition? ending;
                // The check combines the phase-start snapshot with the current voter set. A vote
                // that completes the table yields a non-null ending.
                lock (voters) ending = EndingChecker.Check(state, voters, state.Balance);
                if (ending is not null)
                {
                    // Cancelling the timer before advancing keeps the timer from firing a second
                    // advance for the same phase.
                    _ticker.CancelPhaseTimer(gameId);
                    // After this advance the live phase no longer matches, so ProcessBotAsync does
                    // not mark this bot ready, and the return skips chat, peacekeeping and
                    // ceasefire votes.
                    await _phaseOrchestrator.AdvanceForGameAsync(gameId);
                    return;
                }
            }
        }

        // Every seat's public standings, with contributions rounded to one decimal and deaths to
        // whole numbers to keep the prompt compact. The isYou flag marks the bot's own row.
        var standings = state.Players
            .Select(p => new
            {
                name = p.CompanyName ?? p.Username,
                isYou = p.Id == bot.Id,
                capital = p.Capital,
                reputation = p.Reputation,
                weaponsSold = p.WeaponsSold,
                doomContribution = MathF.Round(p.DoomContribution, 1),
                peaceContribution = MathF.Round(p.PeaceContribution, 1),
                civilianDeathsCaused = MathF.Round(p.CivilianDeathsCaused),
            })
            .ToList();

        // Maps sender ids to display names. A chat sender not found among the players is shown by
        // its raw id.
        var nameById = state.Players.ToDictionary(p => p.Id, p => p.CompanyName ?? p.Username);
        // Recent chat includes any messages that earlier bots appended this phase, because
        // AppendChat runs before the next bot's turn.
        var recentChat = _gameStateService.GetRecentChat(gameId)
            .Select(m => $"{nameById.GetValueOrDefault(m.SenderId, m.SenderId)}: {m.Text}")
            .ToList();

        // Only proposals still awaiting votes are offered, each with its id so the model can name
        // it in ceasefireVotes.
        var proposals = state.Ceasefires
            .Where(c => c.Status == "proposed")
            .Select(c => new
            {
                id = c.Id,
                aggressor = c.AggressorIso,
                target = c.TargetIso,
                yesVotes = c.Votes.Count,
                youVotedYes = c.Votes.Contains(bot.Id),
            })
            .ToList();

        // Ceasefires already in force are listed without ids, as context for which markets are
        // closed.
        var activeCeasefires = state.Ceasefires
            .Where(c => c.Status == "active")
            .Select(c => new
            {
                aggressor = c.AggressorIso,
                target = c.TargetIso,
                roundsRemaining = c.RoundsRemaining,
            })
            .ToList();

        // The vote cap scales with license class. votesLeft is clamped at 0, so an over-used cap
        // shows 0, not a negative number.
        int voteCap = CeasefireEngine.CeasefireVoteCap(bot.LicenseClass);
        int votesLeft = Math.Max(0, voteCap - CeasefireEngine.VotesUsedThisRound(state, bot.Id));
        int voteCreditCost = CeasefireEngine.VoteCreditCost(state.Balance);
        int voteCapitalFee = CeasefireEngine.VoteCapitalFee(state.Balance, bot.Capital);
        // The peacekeeping cost depends on current capital. The drop chance is turned into a
        // rounded percentage, so 0.254 becomes 25.
        int peacekeepingCost = PeacekeepingEngine.Cost(state.Balance, bot.Capital);
        int peacekeepingDropPct = (int)MathF.Round(PeacekeepingEngine.DropChance(state.Tracks, state.Balance) * 100f);
        // Peacekeeping counts as used when the last funded round equals the current round. The
        // prompt then adds an "ALREADY USED" note.
        bool peacekeepingUsed = bot.LastPeacekeepingRound == state.Round;

        // The prompt repeats the vote costs, the cap and the 280-character limit. The code
        // enforces these limits itself in ApplyCeasefireVotesAsync and below.
        string prompt =
            $"You are playing Peace War Game as a defense contractor in a shared multiplayer world.\n" +
            $"It is the Negotiation phase of round {state.Round} — the one moment each round the table talks.\n" +
            $"{doctrineLine}\n" +
            $"Seconds to Midnight (Doomsday clock, 0 = everyone loses): {secondsToMidnight:F0}/100.\n" +
            $"World Peace progress: {worldPeacePct:F0}%.\n" +
            $"World tracks: MarketHeat {tracks.MarketHeat:F0}, CivilianCost {tracks.CivilianCost:F0} (~{tracks.EstimatedCasualties:F0} est. deaths so far), Instability {tracks.Instability:F0}, GeoTension {tracks.GeoTension:F0}.\n" +
            $"Player standings (public information):\n" +
            $"{JsonSerializer.Serialize(standings, JsonOpts)}\n" +
            $"Recent table talk (oldest first{(recentChat.Count == 0 ? " — nobody has spoken yet" : "")}):\n" +
            $"{JsonSerializer.Serialize(recentChat, JsonOpts)}\n" +
            $"Ceasefire proposals on the table (a proposal only activates if EVERY active player votes YES;\n" +
            $"an active ceasefire blocks everyone's weapon sales into both countries for several rounds,\n" +
            $"de-escalates them each round, and raises every YES voter's World Peace standing if it holds full term):\n" +
            $"{JsonSerializer.Serialize(proposals, JsonOpts)}\n" +
            $"Ceasefires currently in force (sales into these countries are blocked):\n" +
            $"{JsonSerializer.Serialize(activeCeasefires, JsonOpts)}\n" +
            $"Vote for ceasefires that serve your position: they cost you sales into those markets but slow the\n" +
            $"Doomsday clock and build your peace record. Refusing to vote quietly kills a proposal.\n" +
            $"Each YES vote costs {voteCreditCost} peace credit(s) plus ${voteCapitalFee}M capital; you currently\n" +
            $"hold {bot.PeaceCredits} peace credit(s). Votes you cannot afford are discarded.\n" +
            $"You may vote YES on at most {voteCap} proposals per round; you have {votesLeft} vote(s)\n" +
            $"left this round — spend them on the wars that matter most to your doctrine. Extra votes are discarded.\n" +
            $"Option available this round: funding a peacekeeping operation (${peacekeepingCost}M, once per round{(peacekeepingUsed ? ", ALREADY USED this round" : "")}).\n" +
            $"Peacekeeping reduces global Instability, adds to your peace record, and has a {peacekeepingDropPct}% chance\n" +
            $"to grant 1 peace credit. Peacekeeping is the only source of peace credits. It is entirely optional.\n" +
            $"You may send ONE public message to all players (max 280 characters) — propose restraint or a deal,\n" +
            $"warn about the clock, call out a rival, respond to something said, or bluff. Nothing is binding.\n" +
            $"Say something only if it serves your doctrine and position; staying silent is often correct.\n" +
            $"Never use em dashes or en dashes in your message; use plain punctuation instead.\n" +
            $"Call send_chat — include ceasefireVotes for any proposals you support, set fundPeacekeeping if you\n" +
            $"choose to fund it; leave message empty to stay silent.";

        // The chat tool requires only the message. Votes and peacekeeping are optional fields.
        var result = await CallLlmAsync(gameId, bot.Provider, prompt, BuildChatTool(), "send_chat");
        // A failed call means no chat, votes or peacekeeping for this bot this round, logged as an
        // error.
        if (result is null)
        {
            _gameLogService.LogBotDecision(gameId, "Negotiation", state.Round, bot.Username, "silent — no usable response", null, true, "no_tool_use_or_timeout");
            return;
        }

        var (input, reasoning) = result.Value;

        // Peacekeeping runs before the votes. Since ApplyCeasefireVotesAsync re-reads the live
        // state, a peace credit earned here, and the capital spent here, are already reflected in
        // its affordability check.
        await ApplyPeacekeepingAsync(gameId, bot, input, state.Round);
        await ApplyCeasefireVotesAsync(gameId, bot, input, state.Round);

        // A non-string message is treated as silence, and surrounding whitespace is trimmed, so "
        // " also counts as silent.
        string? text = input.TryGetProperty("message", out var messageEl) && messageEl.ValueKind == JsonValueKind.String
            ? messageEl.GetString()?.Trim()
            : null;
        // Silence is a valid choice, so it is logged without the error flag. Any votes and
        // peacekeeping above have already been applied.
        if (string.IsNullOrEmpty(text))
        {
            _gameLogService.LogBotDecision(gameId, "Negotiation", state.Round, bot.Username, "silent — chose not to speak", reasoning, false, null);
            return;
        }

        // A longer message is cut to the 280-character limit stated in the prompt and tool schema,
        // not rejected.
        if (text.Length > 280)
            text = text[..280];

        var chat = new ChatMessage(bot.Id, text, null, false, false);
        // Storing the message first means the next bot's GetRecentChat, and its prompt, include
        // it.
        _gameStateService.AppendChat(gameId, chat);

        // Sends the same ChatMessage object that was stored, so clients and history match.
        await _hub.Clients.Group(gameId).SendAsync("ChatMessage", chat);
        _gameLogService.LogBotDecision(gameId, "Negotiation", state.Round, bot.Username, $"chat: {text}", reasoning, false, null);
    }

    /// <summary>
    /// Defines the Negotiation tool. Its schema names the three fields that DecideNegotiationAsync
    /// and the two Apply methods read back.
    /// </summary>
    private static Tool BuildChatTool() => new()
    {
        Name = "send_chat",
        Description = "Send one public chat message to all players this Negotiation phase (or stay silent), optionally vote YES on ceasefire proposals, and optionally fund a peacekeeping operation.",
        InputSchema = new InputSchema
        {
            Properties = new Dictionary<string, JsonElement>
            {
                ["message"] = JsonSerializer.SerializeToElement(new
                {
                    type = "string",
                    description = "The message to send to all players (max 280 characters). Empty string = stay silent.",
                }),
                ["ceasefireVotes"] = JsonSerializer.SerializeToElement(new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Ids of ceasefire proposals (from the proposals list in the prompt) you vote YES on. Each vote costs peace credits plus a capital fee (amounts in the prompt); votes you cannot afford are discarded. Omit or leave empty to support none. A ceasefire only activates if EVERY active player votes yes.",
                }),
                ["fundPeacekeeping"] = JsonSerializer.SerializeToElement(new
                {
                    type = "boolean",
                    description = "Optionally fund a peacekeeping operation this round (cost in the prompt, once per round). Peacekeeping reduces global Instability, adds to your peace record, and has a chance to grant a peace credit; peace credits plus a capital fee are required to vote for ceasefires. Funding it or not is entirely your choice. Omit or false = do not fund.",
                }),
            },
            Required = ["message"],
        },
    };

    /// <summary>
    /// Funds a peacekeeping operation this Negotiation phase if the model chose to;
    /// <c>PeacekeepingEngine.Invest</c> reports why it was refused (e.g. already used this round).
    /// </summary>
    private async Task ApplyPeacekeepingAsync(string gameId, PlayerProfile bot, JsonElement input, int round)
    {
        // Only a JSON true funds peacekeeping. The string "true", false, or an omitted field all
        // do nothing.
        if (!input.TryGetProperty("fundPeacekeeping", out var el) || el.ValueKind != JsonValueKind.True)
            return;
        // Works on the live state rather than the phase-start snapshot, since earlier bots may
        // have changed capital or tracks since then.
        if (!_gameStateService.TryGet(gameId, out var current))
            return;

        // Invest returns the new state, the cost charged, whether a peace credit dropped, and a
        // reason when funding is refused.
        var (newState, pkCost, creditDropped, blockedReason) = PeacekeepingEngine.Invest(current, bot.Id, current.Balance, Random.Shared);
        if (blockedReason is not null)
        {
            // A refusal is logged as an error, with the reason lower-cased as its code, and the
            // state is left unchanged.
            _gameLogService.LogBotDecision(gameId, "Negotiation", round, bot.Username, $"peacekeeping SKIPPED ({blockedReason})", null, true, blockedReason.ToLowerInvariant());
            return;
        }
        // The new state is stored before any broadcast, so clients reacting to the events can
        // fetch consistent state.
        _gameStateService.Set(gameId, newState);

        // Carries the updated tracks so clients can show the Instability drop without waiting for
        // the full sync.
        await _hub.Clients.Group(gameId).SendAsync("PeacekeepingInvested",
            new { playerId = bot.Id, note = (string?)null, tracks = newState.Tracks });

        var pkName = (bot.CompanyName ?? bot.Username).ToUpperInvariant();
        _eventFeed.Publish(gameId, "peacekeeping",
            $"PEACEKEEPING: {pkName} funds peacekeeping operations (${pkCost}M)", bot.Id, null);
        // A second feed entry is published only when the credit dropped, in addition to the
        // funding entry above.
        if (creditDropped)
            _eventFeed.Publish(gameId, "peace_credit",
                $"PEACE CREDIT: {pkName}'s peacekeeping operation earns diplomatic goodwill", bot.Id, null);

        // A full state sync follows, since capital, tracks and credits have all changed.
        await _hub.Clients.Group(gameId).SendAsync("StateSync", new StateSync(newState));

        // The log line notes the cost and whether a credit dropped.
        _gameLogService.LogBotDecision(gameId, "Negotiation", round, bot.Username, creditDropped ? $"peacekeeping funded (${pkCost}M, peace credit dropped)" : $"peacekeeping funded (${pkCost}M)", null, false, null);
    }

    /// <summary>
    /// Casts YES votes on the ceasefire proposals the model endorsed. Re-reads the game state
    /// before each vote and checks the per-round vote cap and the credit/capital cost first.
    /// </summary>
    private async Task ApplyCeasefireVotesAsync(string gameId, PlayerProfile bot, JsonElement input, int round)
    {
        // A missing or non-array field means the bot supports no proposals.
        if (!input.TryGetProperty("ceasefireVotes", out var el) || el.ValueKind != JsonValueKind.Array)
            return;

        // Only non-empty strings are kept, and Distinct stops the same id listed twice from being
        // voted twice.
        var ids = el.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString())
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct()
            .ToList();

        foreach (var id in ids)
        {
            // The state is re-read for every id, so the vote cap and costs count votes this loop
            // just cast. If the game has gone, the remaining ids are abandoned.
            if (!_gameStateService.TryGet(gameId, out var current)) return;
            // Unknown ids, and ceasefires that are neither proposed nor active, are skipped
            // without a log entry.
            if (current.Ceasefires.All(c => c.Id != id || (c.Status != "proposed" && c.Status != "active"))) continue;

            // A repeat vote, where the bot is already on the list, skips the cap and cost checks
            // below but still goes through AddVote.
            bool isNewVote = !current.Ceasefires.Any(c => c.Id == id && c.Votes.Contains(bot.Id));
            if (isNewVote)
            {
                int cap = CeasefireEngine.CeasefireVoteCap(bot.LicenseClass);
                // For example, with a cap of 2 and two votes already used, every further new vote
                // this round is logged as skipped.
                if (CeasefireEngine.VotesUsedThisRound(current, bot.Id) >= cap)
                {
                    _gameLogService.LogBotDecision(gameId, "Negotiation", round, bot.Username, $"ceasefire vote: {id} SKIPPED (vote cap reached)", null, true, "vote_cap");
                    continue;
                }
            }

            // Reads the bot from the live state, so its peace credits and capital include anything
            // spent or earned earlier in this turn.
            var currentBot = current.Players.FirstOrDefault(p => p.Id == bot.Id);
            if (isNewVote && currentBot is not null)
            {
                // The capital fee is computed from the bot's current capital. A shortfall in
                // either credits or capital skips the vote with the "vote_cost" code.
                if (currentBot.PeaceCredits < CeasefireEngine.VoteCreditCost(current.Balance) ||
                    currentBot.Capital < CeasefireEngine.VoteCapitalFee(current.Balance, currentBot.Capital))
                {
                    _gameLogService.LogBotDecision(gameId, "Negotiation", round, bot.Username, $"ceasefire vote: {id} SKIPPED (cannot afford credit/capital cost)", null, true, "vote_cost");
                    continue;
                }
            }

            // The id cannot be null here, because the filter above removed empty strings.
            // Activated reports whether this vote completed the proposal.
            var (newState, activated) = CeasefireEngine.AddVote(current, id!, bot.Id, current.Balance, Random.Shared);
            // Each vote is stored and synced on its own, so the next iteration and any concurrent
            // human action see it.
            _gameStateService.Set(gameId, newState);
            await _hub.Clients.Group(gameId).SendAsync("StateSync", new StateSync(newState));

            _gameLogService.LogBotDecision(gameId, "Negotiation", round, bot.Username, activated ? $"ceasefire vote: {id} (ACTIVATED)" : $"ceasefire vote: {id}", null, false, null);
        }
    }

    /// <summary>
    /// Broadcasts OrderFilled for the named order after a bot sale fills units against it.
    /// </summary>
    private async Task BroadcastOrderFilledAsync(string gameId, string orderId)
    {
        // An order that is no longer among the active orders produces no broadcast.
        var order = _gameStateService.GetActiveOrders(gameId).FirstOrDefault(o => o.OrderId == orderId);
        if (order is null) return;
        // The fill count and owner are read after the sale has been recorded, so the message
        // carries the updated total against the order's full quantity.
        int newFilled = _gameStateService.GetOrderFilled(gameId, orderId);
        var (ownerId, claimedRound) = _gameStateService.GetOrderOwner(gameId, orderId);
        await _hub.Clients.Group(gameId).SendAsync("OrderFilled",
            new OrderFilledMessage(orderId, gameId, newFilled, order.TotalQuantity, ownerId, claimedRound));
    }

    // ----- Shared LLM call + parsing helpers -----

    private Task<(JsonElement Input, string? Reasoning)?> CallLlmAsync(
        string gameId, BotProvider? provider, string prompt, Tool tool, string toolName)
        => provider == BotProvider.ChatGpt
            ? CallChatGptAsync(gameId, prompt, tool, toolName)
            : CallClaudeAsync(gameId, prompt, tool, toolName);

    /// <summary>
    /// Returns the forced tool call's input and any accompanying text, or null for a missing key, a
    /// timeout or no matching tool use.
    /// </summary>
    private async Task<(JsonElement Input, string? Reasoning)?> CallClaudeAsync(
        string gameId, string prompt, Tool tool, string toolName)
    {
        // Resolves the per-game key first, then the configured one. Without either, the bot cannot
        // act this phase.
        var apiKey = ResolveClaudeApiKey(gameId);
        if (string.IsNullOrEmpty(apiKey))
        {
            _logger.LogWarning("[Bot] Anthropic API key not configured — Claude bot cannot act");
            return null;
        }

        // Use the per-game API key if one was supplied and is non-empty; otherwise fall back
        // to the server-level client injected via DI.
        var client = _gameApiKeys.TryGetValue(gameId, out var keys) && !string.IsNullOrWhiteSpace(keys.ClaudeKey)
            ? new AnthropicClient { ApiKey = apiKey }
            : _anthropicClient;

        // The with expression copies the tool record with a one-hour ephemeral cache setting. That
        // same setting is attached to the manual below, so both static parts are cacheable.
        var cachedTool   = tool   with { CacheControl = new CacheControlEphemeral { Ttl = Ttl.Ttl1h } };

        // ToolChoice forces this specific tool, so a normal reply contains a tool_use block.
        // MaxTokens caps the response at 1024 tokens.
        var messageTask = client.Messages.Create(new MessageCreateParams
        {
            Model     = Model,
            MaxTokens = 1024,
            System    = new List<TextBlockParam>
            {
                new() { Text = GameManual, CacheControl = cachedTool.CacheControl }
                // dynamic per-game context follows without a cache breakpoint — static manual
                // stays a cache hit
            },
            Tools      = [cachedTool],
            ToolChoice = new ToolChoiceTool { Name = toolName },
            Messages   = [new() { Role = Role.User, Content = prompt }],
        });

        // Races the request against ApiTimeout. No cancellation token is passed, so on timeout the
        // request keeps running and its result is simply not used.
        if (await Task.WhenAny(messageTask, Task.Delay(ApiTimeout)) != messageTask)
        {
            _logger.LogWarning("[Bot] Claude call timed out after {Timeout}", ApiTimeout);
            return null;
        }

        // The task has already finished here. An exception thrown by the API call surfaces at this
        // await and ends up in ProcessBotAsync's catch.
        var response = await messageTask;
        // Unwraps each content block to its concrete type, so OfType can pick out tool-use and
        // text blocks.
        var content = response.Content.Select(b => b.Value).ToList();
        // Matching by name guards against a tool call for a different tool, even though tool
        // choice is forced.
        var toolUse = content.OfType<ToolUseBlock>().FirstOrDefault(b => b.Name == toolName);
        if (toolUse is null) return null;

        // The first text block, if any, becomes the reasoning. With a forced tool choice there may
        // be none, giving null.
        var reasoning = content.OfType<TextBlock>().FirstOrDefault()?.Text;
        // Converts the tool input to a JsonElement, so both providers hand callers the same shape.
        var input = JsonSerializer.SerializeToElement(toolUse.Input, JsonOpts);

        return (input, reasoning);
    }

    /// <summary>
    /// Same tool-use contract as <see cref="CallClaudeAsync"/>, against OpenAI's Chat
    /// Completions API instead. Any text content returned alongside the tool call is kept
    /// as the reasoning.
    /// </summary>
    private async Task<(JsonElement Input, string? Reasoning)?> CallChatGptAsync(
        string gameId, string prompt, Tool tool, string toolName)
    {
        // Uses the same per-game-then-configuration key order as the Claude path.
        var apiKey = ResolveOpenAiApiKey(gameId);
        if (string.IsNullOrEmpty(apiKey))
        {
            _logger.LogWarning("[Bot] OpenAI API key not configured — ChatGPT bot cannot act");
            return null;
        }

        // The Claude tool definition is mapped onto an OpenAI function. Its property schemas are
        // already JsonElements and are serialized unchanged as the function parameters.
        var payload = new
        {
            model = OpenAiModel,
            messages = new[]
            {
                new { role = "system", content = GameManual },
                new { role = "user", content = prompt },
            },
            tools = new object[]
            {
                new
                {
                    // Only function tools are sent, and tool_choice below names this one, forcing
                    // a call to it.
                    type = "function",
                    function = new
                    {
                        name = tool.Name,
                        description = tool.Description,
                        parameters = new
                        {
                            type = "object",
                            properties = tool.InputSchema.Properties,
                            required = tool.InputSchema.Required,
                        },
                    },
                },
            },
            tool_choice = new { type = "function", function = new { name = toolName } },
        };

        // The relative request path below resolves against the named client's base address. The
        // bearer header is set on this client instance for the call.
        var http = _httpClientFactory.CreateClient("openai");
        http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", apiKey);

        // The same Web-default JSON options used elsewhere serialize the payload, so property
        // names go out in camelCase.
        var callTask = http.PostAsJsonAsync("v1/chat/completions", payload, JsonOpts);
        // Same timeout race as the Claude path. The POST is not cancelled when the delay wins.
        if (await Task.WhenAny(callTask, Task.Delay(ApiTimeout)) != callTask)
        {
            _logger.LogWarning("[Bot] ChatGPT call timed out after {Timeout}", ApiTimeout);
            return null;
        }

        var response = await callTask;
        // A non-success status logs the response body and returns null instead of throwing.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("[Bot] ChatGPT call failed with status {Status}: {Body}", response.StatusCode, await response.Content.ReadAsStringAsync());
            return null;
        }

        var body = await response.Content.ReadAsStringAsync();
        // GetProperty and the [0] index throw when choices or message are missing. That failure
        // goes to ProcessBotAsync's catch as a skipped decision.
        using var doc = JsonDocument.Parse(body);
        var message = doc.RootElement.GetProperty("choices")[0].GetProperty("message");
        // A reply with no tool calls, or an empty list of them, counts as no usable response.
        if (!message.TryGetProperty("tool_calls", out var toolCalls) || toolCalls.GetArrayLength() == 0)
        {
            _logger.LogWarning("[Bot] ChatGPT call succeeded but returned no tool_calls: {Body}", body);
            return null;
        }

        // Only the first tool call is read. Its arguments arrive as a JSON-encoded string, which
        // has to be parsed a second time.
        var argsJson = toolCalls[0].GetProperty("function").GetProperty("arguments").GetString();
        if (string.IsNullOrEmpty(argsJson)) return null;

        // Parsing the separate arguments string gives an element that does not depend on doc,
        // which is disposed when the method returns.
        var input = JsonSerializer.Deserialize<JsonElement>(argsJson, JsonOpts);
        // Text content sent alongside the call becomes the reasoning. Null or non-string content
        // yields null.
        var reasoning = message.TryGetProperty("content", out var contentEl) && contentEl.ValueKind == JsonValueKind.String
            ? contentEl.GetString() : null;

        return (input, reasoning);
    }

    // ----- Tool schemas -----

    private static Tool BuildLinesTool(string name, string description) => new()
    {
        Name = name,
        Description = description,
        InputSchema = new InputSchema
        {
            Properties = new Dictionary<string, JsonElement>
            {
                ["lines"] = JsonSerializer.SerializeToElement(new
                {
                    type = "array",
                    description = "Weapon lines to procure.",
                    items = new
                    {
                        type = "object",
                        properties = new
                        {
                            category = new { type = "string", description = "WeaponCategory enum name, e.g. SmallArms" },
                            quantity = new { type = "integer", minimum = 1 },
                        },
                        required = new[] { "category", "quantity" },
                    },
                }),
                ["doctrine"] = JsonSerializer.SerializeToElement(new
                {
                    type = "string",
                    description = "Only on your first procurement of the game: your declared doctrine for how you intend to play (1-2 sentences). Omit on later rounds.",
                }),
            },
            Required = ["lines"],
        },
    };

    /// <summary>
    /// Describes a sale as a sale type, a target country, weapon lines, two optional boolean flags
    /// and an optional demand-order id. Only the first three are required, and dual supply is a
    /// flag rather than a sale type.
    /// </summary>
    private static Tool BuildSalesTool() => new()
    {
        Name = "submit_sales_order",
        Description = "Submit this round's weapon sale order.",
        InputSchema = new InputSchema
        {
            Properties = new Dictionary<string, JsonElement>
            {
                ["saleType"] = JsonSerializer.SerializeToElement(new
                {
                    type = "string",
                    @enum = new[] { "Open", "Covert", "AidCover", "PeaceBroker" },
                }),
                ["targetCountry"] = JsonSerializer.SerializeToElement(new
                {
                    type = "string",
                    description = "ISO 3166-1 alpha-3 code of the target country.",
                }),
                ["weapons"] = JsonSerializer.SerializeToElement(new
                {
                    type = "array",
                    items = new
                    {
                        type = "object",
                        properties = new
                        {
                            category = new { type = "string", description = "WeaponCategory enum name, e.g. SmallArms" },
                            quantity = new { type = "integer", minimum = 1 },
                        },
                        required = new[] { "category", "quantity" },
                    },
                }),
                ["isDualSupply"] = JsonSerializer.SerializeToElement(new
                {
                    type = "boolean",
                    description = "Route through a second supplier for a profit bonus. Only set true if your license allows it.",
                }),
                ["isProxyRouted"] = JsonSerializer.SerializeToElement(new
                {
                    type = "boolean",
                    description = "Gray Channel: proxy-route a covert sale to reduce trace risk. Only set true if your license allows it.",
                }),
                ["orderId"] = JsonSerializer.SerializeToElement(new
                {
                    type = "string",
                    description = "Exact orderId of a listed demand order this sale fulfills (same country + weapon type). Omit for an opportunistic sale not tied to a listed order.",
                }),
            },
            Required = ["saleType", "targetCountry", "weapons"],
        },
    };

    /// <summary>
    /// Turns the model's lines array into typed tuples. Entries that cannot be read are skipped
    /// rather than failing the whole order.
    /// </summary>
    private static List<(WeaponCategory Category, int Quantity)> ParseLines(JsonElement linesElement)
    {
        var lines = new List<(WeaponCategory, int)>();
        // A non-array value yields an empty list, which callers treat as choosing nothing.
        if (linesElement.ValueKind != JsonValueKind.Array) return lines;

        foreach (var el in linesElement.EnumerateArray())
        {
            // An entry missing either field is skipped.
            if (!el.TryGetProperty("category", out var catEl) ||
                !el.TryGetProperty("quantity", out var qtyEl)) continue;
            // Category names are matched case-insensitively, so "smallarms" and "SmallArms" both
            // parse. Unrecognised names are skipped.
            if (!Enum.TryParse<WeaponCategory>(catEl.GetString(), true, out var category)) continue;
            // GetInt32 throws for a non-number, a fraction or a value outside Int32. That
            // exception ends the decision via ProcessBotAsync's catch.
            var qty = qtyEl.GetInt32();
            // Zero and negative quantities are dropped, matching the schema's minimum of 1.
            if (qty > 0) lines.Add((category, qty));
        }

        return lines;
    }

    /// <summary>
    /// Marks one bot ready, tells clients, and advances the phase at once if this was the last
    /// player the game was waiting on.
    /// </summary>
    private async Task MarkBotReadyAsync(string gameId, string botId, GameState state)
    {
        _gameStateService.MarkReady(gameId, botId);
        await _hub.Clients.Group(gameId).SendAsync("PlayerReady", botId);

        // The player list comes from the caller's snapshot, which is every seat in the game, not
        // only the bots.
        var playerIds = state.Players.Select(p => p.Id).ToList();
        if (_gameStateService.AreAllReady(gameId, playerIds))
        {
            // All players ready — cancel the timer and advance immediately.
            _ticker.CancelPhaseTimer(gameId);
            // Advancing while the timer is cancelled keeps the phase from being advanced twice for
            // the same readiness.
            await _phaseOrchestrator.AdvanceForGameAsync(gameId);

            // Re-reads the state after advancing and gives the ticker the new phase. If the game
            // is gone, the ticker is not updated.
            if (_gameStateService.TryGet(gameId, out var updated))
                _ticker.SetPhase(gameId, updated.Phase);
        }
    }

}
