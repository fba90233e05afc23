/*
 * Checks the end-of-round consequences step by calling the orchestrator's RunConsequences
 * directly, without going through the hub. Each test builds a game in Sales at round 3 and
 * registers it with the shared GameStateService. It then queues pending actions or orders there
 * and passes a FixedRandom, so every chance roll lands the same way. The assertions read the
 * returned state, the report and the ending, along with the service's order book and
 * pending-action queue. All tests share one ServerFactory fixture, so games are kept apart only by
 * their random Guid ids.
 */
using ArmsFair.Server.Services;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;
using Microsoft.Extensions.DependencyInjection;

namespace ArmsFair.Server.Tests;

/// <summary>A Random that always draws the same value, so every roll goes one way.</summary>
internal sealed class FixedRandom(double value) : Random
{
    /// <summary>
    /// Every double draw returns the fixed value, so a test chooses the outcome of each probability
    /// check by choosing that value.
    /// </summary>
    public override double NextDouble() => value;
    /// <summary>
    /// Scales the fixed value into the range. For example, with 0.99, Next(0, 10) gives 0 +
    /// (int)9.9 = 9, and with 0 it gives minValue. The result stays below maxValue while the value
    /// is under 1.
    /// </summary>
    public override int Next(int minValue, int maxValue) => minValue + (int)((maxValue - minValue) * value);
    public override int Next(int maxValue) => (int)(maxValue * value);
}

public class ConsequencesTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;
    private readonly GameStateService _games;
    private readonly PhaseOrchestrator _orchestrator;

    public ConsequencesTests(ServerFactory server)
    {
        _server = server;
        _games = server.Games;
        // The orchestrator comes from the test server's container, so it works on the same
        // GameStateService instance the tests seed.
        _orchestrator = server.Services.GetRequiredService<PhaseOrchestrator>();
    }

    /// <summary>
    /// The round is fixed at 3 so that a test can expect the report for round 3 and the next state
    /// at round 4. The tracks are fixed so that expected values computed in a test match the state
    /// the orchestrator sees.
    /// </summary>
    private (string GameId, GameState State) NewGame(params PlayerProfile[] players)
    {
        var id = Guid.NewGuid().ToString();
        var cfg = BalanceConfig.FromDefaults();
        var state = TestData.State(GamePhase.Sales, players, SeedService.BuildCountries(cfg), id) with
        {
            Round = 3,
            Tracks = new WorldTracks { MarketHeat = 20, Instability = 20, GeoTension = 20 },
        };
        // The game is registered under its id before any actions or orders are added for it.
        _games.Create(new GameRoom(id, "t", 4, "slow", false, false, false, GameMode.Standard, false), state);
        return (id, state);
    }

    /// <summary>
    /// Builds one pending sale action, which is Open and outside any order unless the caller says
    /// otherwise.
    /// </summary>
    private static PlayerAction Sale(string playerId, string iso, WeaponCategory weapon, int qty, SaleType type = SaleType.Open, string? orderId = null) =>
        new() { PlayerId = playerId, TargetCountry = iso, WeaponCategory = weapon, Quantity = qty, SaleType = type, OrderId = orderId };

    [Fact]
    public void A_sale_pays_its_profit_and_delivers_the_units()
    {
        var (gameId, state) = NewGame(TestData.Player("p1"));
        // A stable, non-aggressive target keeps the expected profit tied to the Stable stage used
        // below.
        var calm = state.Countries.First(c => c.Stage == CountryStage.Stable && !c.IsAggressive);
        _games.AddPendingActions("p1", [Sale("p1", calm.Iso, WeaponCategory.SmallArms, 5)]);

        // A draw of 0.99 puts every roll at the top of its range; the test expects that to leave
        // this sale with no trace event.
        var next = _orchestrator.RunConsequences(gameId, state, new FixedRandom(0.99), out var report, out var ending);

        var p = next.Players.Single();
        // The expected profit is the per-unit result times the 5 units sold.
        int profit = ProfitEngine.Calculate(WeaponCategory.SmallArms, calm.Stage, SaleType.Open, false, 20, 0, state.Balance) * 5;
        // The seat starts with 500 capital, so the only change is the sale's profit.
        Assert.Equal(500 + profit, p.Capital);
        Assert.Equal((5, 69), (p.WeaponsSold, p.Reputation));   // an Open sale costs a flat point once
        var country = next.Countries.Single(c => c.Iso == calm.Iso);
        // Supply is recorded twice, as a country total and per seller, and both must show the 5
        // units.
        Assert.Equal(5, country.WeaponSupply["SmallArms"]);
        Assert.Equal(5, country.WeaponSupplyBySeller["SmallArms"]["p1"]);
        Assert.True(p.DoomContribution > 0);
        // The step both advances the round and moves the phase on to Negotiation.
        Assert.Equal((4, GamePhase.Negotiation), (next.Round, next.Phase));
        Assert.Null(ending);
        Assert.Equal(3, report.Round);
        // Running consequences consumes the queued actions.
        Assert.Equal(0, _games.CountPendingActionsForPlayer("p1"));
    }

    [Fact]
    public void A_traced_covert_sale_costs_reputation_and_can_become_a_scandal()
    {
        var (gameId, state) = NewGame(TestData.Player("p1", licenseClass: 1));
        var iso = state.Countries.First(c => c.Stage == CountryStage.Stable && !c.IsAggressive).Iso;
        _games.AddPendingActions("p1", [Sale("p1", iso, WeaponCategory.SmallArms, 2, SaleType.Covert)]);

        // A draw of 0 puts every roll at the bottom of its range; the test relies on that to make
        // the covert sale traced and to trigger a scandal.
        var next = _orchestrator.RunConsequences(gameId, state, new FixedRandom(0), out var report, out _);

        var p = next.Players.Single();
        // 70 is the seat's starting reputation, and the loss is the one the blowback engine
        // computes for a covert small-arms sale.
        Assert.Equal(70 - BlowbackEngine.ComputeRepLoss(WeaponCategory.SmallArms, SaleType.Covert, false, state.Balance), p.Reputation);
        Assert.Contains(report.Events, e => e.Type == "covert_traced" && e.PlayerId == "p1");
        Assert.Contains(report.Events, e => e.Type == "scandal");
        // The scandal imposed this round still blocks the next Sales.
        Assert.Equal(1, p.ScandalRoundsRemaining);
        // Latent risk grows by one per-sale step for the one covert action, not once per unit (two
        // units here).
        Assert.Equal(state.Balance.CovertLatentRiskPerSale, p.LatentRisk);
    }

    [Fact]
    public void A_completed_contract_raises_the_license_and_leaves_the_book()
    {
        // Two contracts already filled means this one brings the count to 3, which the test
        // expects to raise the license class to 1.
        var (gameId, state) = NewGame(TestData.Player("p1") with { ContractsFilled = 2 });
        var iso = state.Countries.First(c => c.Stage == CountryStage.Stable).Iso;
        _games.SetOrders(gameId, [new CountryOrder { OrderId = "o1", CountryIso = iso, WeaponType = WeaponCategory.SmallArms, TotalQuantity = 4, PostedRound = 3 }]);
        // The order is claimed and filled in full before the sale is queued, so the consequences
        // step sees it as complete.
        Assert.True(_games.TryClaimOrder(gameId, "o1", "p1", 3, 3).Claimed);
        Assert.Equal(4, _games.TryFillOrder(gameId, "o1", 4).Taken);
        _games.AddPendingActions("p1", [Sale("p1", iso, WeaponCategory.SmallArms, 4, orderId: "o1")]);

        var next = _orchestrator.RunConsequences(gameId, state, new FixedRandom(0.99), out _, out _);

        Assert.Equal((3, 1), (next.Players[0].ContractsFilled, next.Players[0].LicenseClass));
        // A completed order is taken off the active book.
        Assert.DoesNotContain(_games.GetActiveOrders(gameId), o => o.OrderId == "o1");
    }

    [Fact]
    public void Round_bookkeeping_counts_down_eliminates_and_posts_new_orders()
    {
        // Seat p1 tests the countdowns. Seat p2 starts at zero reputation to be eliminated.
        var (gameId, state) = NewGame(
            TestData.Player("p1") with { SanctionsRoundsRemaining = 2, ProcuredThisRound = new() { ["SmallArms"] = 3 } },
            TestData.Player("p2") with { Reputation = 0 });

        var next = _orchestrator.RunConsequences(gameId, state, new FixedRandom(0.99), out _, out _);

        Assert.Equal(1, next.Players[0].SanctionsRoundsRemaining);
        Assert.Empty(next.Players[0].ProcuredThisRound);
        Assert.Equal(("active", "eliminated"), (next.Players[0].Status, next.Players[1].Status));
        var orders = _games.GetActiveOrders(gameId);
        // These order checks depend on the countries built by SeedService. A Ukraine aid-cover
        // order and a Russia order aimed at Ukraine must be posted.
        Assert.Contains(orders, o => o.CountryIso == "UKR" && o.OrderSaleType == SaleType.AidCover);
        Assert.Contains(orders, o => o.CountryIso == "RUS" && o.TargetIsos!.Contains("UKR"));
        // No order is posted for a country whose stage is Stable.
        Assert.DoesNotContain(orders, o => next.Countries.Single(c => c.Iso == o.CountryIso).Stage == CountryStage.Stable);
    }

    [Fact]
    public void The_world_at_midnight_ends_the_round_in_doomsday()
    {
        var (gameId, state) = NewGame(TestData.Player("p1"));
        // Civilian cost at 100 is expected to end the game on the doomsday ending during this
        // step.
        state = state with { Tracks = state.Tracks with { CivilianCost = 100 } };

        var next = _orchestrator.RunConsequences(gameId, state, new FixedRandom(0.99), out _, out var ending);

        Assert.Equal("doomsday", ending?.Type);
        Assert.Equal(GamePhase.GameOver, next.Phase);
    }
}
