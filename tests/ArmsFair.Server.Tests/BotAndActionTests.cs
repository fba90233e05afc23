/*
 * Checks the four bot archetypes' buying and selling choices as direct calls, then
 * PlayerActionService and ScriptedBotPlayerService on the program's own service container.
 * BotTestKit, imported with using static, builds orders, order views, ceasefires and sale
 * messages, plus a Random with fixed draws so each decision repeats. BotProgramHost is an xUnit
 * class fixture, so all tests of one class share one store; each test seats players with fresh
 * Uid() ids, makes its own game with NewGame and reads back through Stored and Seat. Service tests
 * submit against a snapshot and assert on the stored game; refusal tests record stock, queue and
 * order contract first and require them unchanged.
 */
using ArmsFair.Server.Bots.Archetypes;
using ArmsFair.Server.Services;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;
using Microsoft.Extensions.DependencyInjection;
using static ArmsFair.Shared.Enums.WeaponCategory;
using static ArmsFair.Server.Tests.BotTestKit;

namespace ArmsFair.Server.Tests;

/// <summary>
/// Shared builders; every value not passed as an argument is a fixed default that the tests'
/// expected numbers rely on.
/// </summary>
internal static class BotTestKit
{
    /// <summary>Forces every draw: NextDouble returns <c>d</c>, Next(n) returns 0 (the top-ranked pick).</summary>
    internal sealed class Rng(double d) : Random
    {
        /// <summary>
        /// NextDouble and Sample both return d; Sample also feeds the Random members not overridden
        /// here, so their draws follow d too.
        /// </summary>
        public override double NextDouble() => d;
        /// <summary>
        /// Every Next(n) gives 0, so any choice among n ranked candidates takes the first.
        /// </summary>
        public override int Next(int maxValue) => 0;
        protected override double Sample() => d;
    }

    /// <summary>
    /// Eight hex characters of a new GUID, giving each test its own player and game ids inside a
    /// shared fixture.
    /// </summary>
    public static string Uid() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Defaults: 10 units at price 10, Open, posted in round 1, unclaimed unless owner is given, no
    /// target countries; callers add TargetIsos with a with expression.
    /// </summary>
    public static CountryOrder Order(string id, string iso, WeaponCategory w, int qty = 10, SaleType type = SaleType.Open, string? owner = null) =>
        new() { OrderId = id, CountryIso = iso, WeaponType = w, TotalQuantity = qty, PricePerUnit = 10, OrderSaleType = type, FilledByPlayerId = owner, PostedRound = 1 };

    /// <summary>
    /// remaining defaults to the order's full quantity; 0 marks it exhausted and 1 leaves a single
    /// unit, as the WAR order does below.
    /// </summary>
    public static OrderView View(CountryOrder o, int? remaining = null) => new(o, remaining ?? o.TotalQuantity);

    /// <summary>
    /// An active ceasefire for 3 rounds whose id is built from the aggressor code, e.g.
    /// Ceasefire("HOT", "ZZZ") has id cf-HOT.
    /// </summary>
    public static CeasefireAgreement Ceasefire(string a, string b) =>
        new() { Id = "cf-" + a, AggressorIso = a, TargetIso = b, Status = "active", RoundsRemaining = 3 };

    /// <summary>
    /// One OrderLine per (category, quantity) pair, both boolean arguments false, and orderId null
    /// for a sale not bound to a listed order.
    /// </summary>
    public static SubmitOrderMessage Sale(SaleType type, string iso, string? orderId, params (WeaponCategory C, int Q)[] lines) =>
        new(type, iso, lines.Select(l => new OrderLine(l.C, l.Q)).ToList(), false, false, orderId);

    /// <summary>
    /// Flattens a sale for one-string asserts: a Covert sale of one small arm to WAR on order w
    /// gives "Covert WAR SmallArmsx1 w"; without an order id the trailing space is trimmed; null
    /// gives "none".
    /// </summary>
    public static string Describe(SubmitOrderMessage? m) => m is null ? "none"
        : $"{m.SaleType} {m.TargetCountry} {string.Join(",", m.Weapons.Select(w => $"{w.Category}x{w.Quantity}"))} {m.OrderId}".TrimEnd();

    public static ProcurementLine Line(WeaponCategory c, int q) => new(c, q);

}

/// <summary>The program's own DI container on a temp SQLite file.</summary>
public sealed class BotProgramHost : ServerFactory
{
    /// <summary>
    /// GetRequiredService throws when T is not registered, so a missing service fails the test at
    /// once.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Stamps the new id onto the given state before storing, so callers must use the returned id;
    /// orders are stored only when at least one is given.
    /// </summary>
    public string NewGame(GameState state, params CountryOrder[] orders)
    {
        var id = "g-" + Uid();
        Games.Create(new GameRoom(id, "t", 4, "slow", false, false, true, GameMode.Standard, false), state with { Id = id });
        if (orders.Length > 0) Games.SetOrders(id, orders.ToList());
        return id;
    }

    /// <summary>
    /// Throws instead of returning null so a test whose game was removed fails at the read.
    /// </summary>
    public GameState Stored(string id) => Games.TryGet(id, out var s) ? s : throw new InvalidOperationException("game gone");

    /// <summary>
    /// Single throws unless exactly one seat has that id, so every lookup also checks the seat is
    /// there exactly once.
    /// </summary>
    public PlayerProfile Seat(string id, string playerId) => Stored(id).Players.Single(p => p.Id == playerId);
}

/// <summary>
/// Needs no host: each test checks only the message an archetype returns for a hand-built state and
/// a fixed Rng.
/// </summary>
public class ArchetypeDecisionTests
{
    /// <summary>
    /// self is the only player; procurement decisions are also asked on this Sales-phase state.
    /// </summary>
    private static GameState StateOf(PlayerProfile self, params CountryState[] countries) =>
        TestData.State(GamePhase.Sales, [self], countries);

    [Fact]
    public void Aggressive_procurement_buys_highest_tier_first_within_capital_and_caps()
    {
        // Class 1: helicopters (tier 1, best profit) first, but only 1 left under the cap of 12;
        // the rest of the capital goes to air defence until it runs out.
        var self = TestData.Player("p", 500, 1) with { ProcuredThisRound = new() { ["CombatHelicopters"] = 11 } };
        var msg = new AggressiveProfiteer().DecideProcurement(StateOf(self), self, [], new Rng(1.0));
        // 500 less the one helicopter at 150 leaves 350, exactly 7 air-defence units at 50, so
        // nothing is left for a third line.
        Assert.Equal([Line(CombatHelicopters, 1), Line(AirDefense, 7)], msg!.Lines);
    }

    [Theory]
    [InlineData(0, "Open WAR SmallArmsx1 w")]
    [InlineData(1, "Covert WAR SmallArmsx1 w")]
    public void Aggressive_sale_goes_to_the_most_escalated_buyer_covert_when_licensed(int license, string expected)
    {
        // The calm order is worth more (5 units) but the war-stage buyer ranks first.
        var self = TestData.Player("p", 500, license, (SmallArms, 5));
        var state = StateOf(self, TestData.Country("CALM", 30), TestData.Country("WAR", 85));
        var orders = new[] { View(Order("c", "CALM", SmallArms)), View(Order("w", "WAR", SmallArms), 1) };
        // The WAR view has 1 unit left, so only 1 of the 5 held is offered; the licence alone
        // switches Open to Covert.
        Assert.Equal(expected, Describe(new AggressiveProfiteer().DecideNextSale(state, self, orders, new Rng(0))));
    }

    [Fact]
    public void Cautious_procurement_splits_capital_evenly_across_allowed_categories()
    {
        // 90 over 3 light categories = 30 each (factor 1.0 at draw 0.5): 10 small arms, no vehicle (35), 6 drones.
        var self = TestData.Player("p", 90);
        var msg = new CautiousBalanced().DecideProcurement(StateOf(self), self, [], new Rng(0.5));
        // Vehicles get no line at all, rather than a zero-quantity one, since 30 is below their
        // cost of 35.
        Assert.Equal([Line(SmallArms, 10), Line(ClassIIDrones, 6)], msg!.Lines);
    }

    [Fact]
    public void Cautious_sale_skips_aggressive_buyers_and_always_sells_open()
    {
        var self = TestData.Player("p", 500, 1, (SmallArms, 5));
        var state = StateOf(self, TestData.Country("AGG", 85, aggressive: true), TestData.Country("CALM", 50));
        var agg = View(Order("a", "AGG", SmallArms));
        var calm = View(Order("c", "CALM", SmallArms, 2));
        var cautious = new CautiousBalanced();
        // Licence 1 would allow covert, yet the sale stays Open and takes the CALM order's whole 2
        // units.
        Assert.Equal("Open CALM SmallArmsx2 c", Describe(cautious.DecideNextSale(state, self, [agg, calm], new Rng(0))));
        // With only the aggressive buyer's order listed, the cautious bot returns null instead of
        // selling there.
        Assert.Null(cautious.DecideNextSale(state, self, [agg], new Rng(0)));
    }

    [Fact]
    public void PeaceBroker_procurement_covers_aid_orders_cheapest_first_up_to_action_cap_else_one_cover_buy()
    {
        var self = TestData.Player("p", 500);
        // The Open fighter-jet order plays no part in aid cover; of the three aid orders, the
        // vehicles one, dearest at 35, is the one left out.
        var orders = new[]
        {
            View(Order("v", "AAA", Vehicles, 5, SaleType.AidCover)),
            View(Order("s", "AAA", SmallArms, 5, SaleType.AidCover)),
            View(Order("d", "BBB", ClassIIDrones, 5, SaleType.AidCover)),
            View(Order("o", "BBB", FighterJets, 5)),
        };
        var pb = new PeaceBroker();
        // Class 0 allows two sale actions: one unit each for the two cheapest aid orders.
        Assert.Equal([Line(SmallArms, 1), Line(ClassIIDrones, 1)], pb.DecideProcurement(StateOf(self), self, orders, new Rng(0))!.Lines);
        // No aid orders: the fallback buys the cheapest light weapon, as many as the action cap.
        Assert.Equal([Line(SmallArms, 2)], pb.DecideProcurement(StateOf(self), self, [], new Rng(0))!.Lines);
    }

    [Fact]
    public void PeaceBroker_sale_fills_aid_orders_first_then_falls_back_to_one_peacebroker_unit()
    {
        var self = TestData.Player("p", 500, 0, (SmallArms, 5));
        // HOT is hottest at 90 but is a ceasefire party, so the fallback sale in the second assert
        // goes to AAA at 60, above BBB at 30.
        var state = StateOf(self, TestData.Country("HOT", 90), TestData.Country("AAA", 60), TestData.Country("BBB", 30))
            with { Ceasefires = [Ceasefire("HOT", "ZZZ")] };
        var open = View(Order("o", "AAA", SmallArms));
        var aid = View(Order("a", "BBB", SmallArms, 3, SaleType.AidCover));
        var pb = new PeaceBroker();
        // The aid order wins over the Open one listed before it and takes all 3 of its units.
        Assert.Equal("AidCover BBB SmallArmsx3 a", Describe(pb.DecideNextSale(state, self, [open, aid], new Rng(0))));
        // No aid order: a single unit as PeaceBroker to the hottest country outside the ceasefire.
        Assert.Equal("PeaceBroker AAA SmallArmsx1", Describe(pb.DecideNextSale(state, self, [open], new Rng(0))));
    }

    [Fact]
    public void Opportunist_procurement_buys_by_profit_per_cost_at_surged_prices()
    {
        // Heat 80 surges costs ×1.25. Ranking: SmallArms 2.0, ClassIVDrones 1.75, Vehicles, AirDefense,
        // ClassIIDrones 1.6; each line spends 75% of what is left (draw 0).
        var self = TestData.Player("p", 100, 1);
        var state = StateOf(self) with { Tracks = new WorldTracks { MarketHeat = 80 } };
        var msg = new Opportunist().DecideProcurement(state, self, [], new Rng(0));
        // Traced: 75% of 100 buys 20 small arms at 3.75; of the 25 left, 75% is 18.75, one Class
        // IV drone at 10; Vehicles at 43.75 and air defence at 62.5 are out of reach of 15, whose
        // 75% buys one Class II drone at 6.25.
        Assert.Equal([Line(SmallArms, 20), Line(ClassIVDrones, 1), Line(ClassIIDrones, 1)], msg!.Lines);
    }

    [Theory]
    [InlineData(1, 20, "Covert")]
    [InlineData(1, 21, "Open")]
    [InlineData(0, 0, "Open")]
    public void Opportunist_sale_goes_covert_only_at_low_risk_and_with_licence(int license, int risk, string type)
    {
        var self = TestData.Player("p", 500, license, (SmallArms, 3)) with { LatentRisk = risk };
        var state = StateOf(self, TestData.Country("AAA", 50), TestData.Country("BBB", 85));
        var orders = new[] { View(Order("a", "AAA", SmallArms, 2)), View(Order("b", "BBB", SmallArms)) };
        // BBB at 85 beats AAA at 50, and all 3 held units go since BBB's order takes 10; risk 20
        // is the highest that still allows covert.
        Assert.Equal($"{type} BBB SmallArmsx3 b", Describe(new Opportunist().DecideNextSale(state, self, orders, new Rng(0))));
    }

    [Theory]
    [InlineData(typeof(AggressiveProfiteer))]
    [InlineData(typeof(CautiousBalanced))]
    [InlineData(typeof(PeaceBroker))]
    [InlineData(typeof(Opportunist))]
    public void Procurement_with_nothing_affordable_is_null(Type archetype)
    {
        var self = TestData.Player("p", 2);
        var orders = new[] { View(Order("a", "AAA", SmallArms, 5, SaleType.AidCover)), View(Order("o", "AAA", SmallArms)) };
        // Capital 2 is below the cheapest catalog cost of 3, so every archetype must give null,
        // not an empty message, even with aid and open orders listed and the top draw of 1.0.
        Assert.Null(((IArchetype)Activator.CreateInstance(archetype)!).DecideProcurement(StateOf(self), self, orders, new Rng(1.0)));
    }

    [Fact]
    public void SellableOrders_excludes_ceasefire_claimed_exhausted_unstocked_and_unlicensed_orders()
    {
        var self = TestData.Player("p", 500, 0, (SmallArms, 5), (AirDefense, 5));
        var state = StateOf(self) with { Ceasefires = [Ceasefire("CFA", "CFB")] };
        var orders = new[]
        {
            View(Order("ok", "AAA", SmallArms)),
            View(Order("ceasefire", "CFB", SmallArms)),
            View(Order("rival", "AAA", SmallArms, owner: "rival")),
            View(Order("mine", "AAA", SmallArms, owner: "p")),
            View(Order("done", "AAA", SmallArms), 0),
            View(Order("nostock", "AAA", Vehicles)),
            View(Order("unlicensed", "AAA", AirDefense)),
        };
        // Dropped: a ceasefire target, an order claimed by a rival, one with 0 left, vehicles the
        // player does not hold and air defence at licence 0; an order the player already claimed
        // stays, in list order.
        Assert.Equal(["ok", "mine"], ArchetypeSupport.SellableOrders(state, self, orders).Select(o => o.Order.OrderId));
    }
}

/// <summary>
/// One host and store for the whole class; each test seats a new player and makes its own game.
/// </summary>
public class PlayerActionServiceTests(BotProgramHost host) : IClassFixture<BotProgramHost>
{
    private readonly PlayerActionService _actions = host.Get<PlayerActionService>();
    private GameStateService Games => host.Games;

    [Theory]
    [InlineData(69.9f, 38)]
    [InlineData(70f, 48)] // 38 × 1.25 = 47.5, charged 48
    public void Procurement_charges_ceil_of_cost_times_heat_and_adds_stock(float heat, int cost)
    {
        // 11 already bought + 1 reaches the class-0 cap of 12 exactly.
        var p = TestData.Player(Uid(), 500, 0, (SmallArms, 2)) with { ProcuredThisRound = new() { ["SmallArms"] = 11 } };
        var state = TestData.State(GamePhase.Procurement, [p]) with { Tracks = new WorldTracks { MarketHeat = heat } };
        var id = host.NewGame(state);
        // Small arms at 3 plus a vehicle at 35 make a base of 38; at heat 69.9 there is no surge,
        // from 70 the ×1.25 applies and the total is rounded up.
        var (ok, _, err, _) = _actions.TrySubmitProcurement(id, state, p.Id, new([Line(SmallArms, 1), Line(Vehicles, 1)]));
        Assert.True(ok, err);
        var me = host.Seat(id, p.Id);
        Assert.Equal(500 - cost, me.Capital);
        // Stock adds to what was held, 2 + 1 small arms, and Vehicles starts from none.
        Assert.Equal((3, 1), (me.Inventory["SmallArms"], me.Inventory["Vehicles"]));
        Assert.Equal((12, 1), (me.ProcuredThisRound["SmallArms"], me.ProcuredThisRound["Vehicles"]));
    }

    [Theory]
    [InlineData("phase", "WRONG_PHASE")]
    [InlineData("license", "LICENSE_REQUIRED")]
    [InlineData("cap", "PROCUREMENT_CAP_EXCEEDED")]
    [InlineData("split", "PROCUREMENT_CAP_EXCEEDED")] // two lines of 7 against a cap of 12
    [InlineData("capital", "INSUFFICIENT_CAPITAL")] // 37 < 38
    public void Procurement_refusals_change_nothing(string fault, string error)
    {
        var p = TestData.Player(Uid(), fault == "capital" ? 37 : 500)
            with { ProcuredThisRound = new() { ["SmallArms"] = fault == "cap" ? 12 : 0 } };
        var state = TestData.State(fault == "phase" ? GamePhase.Sales : GamePhase.Procurement, [p]);
        var id = host.NewGame(state);
        // Each case breaks one rule: the Sales phase, air defence without a licence, small arms
        // already at the 12 cap, two lines of 7 that each fit alone, or capital 37 for an order
        // costing 38.
        List<ProcurementLine> lines = fault == "split" ? [Line(SmallArms, 7), Line(SmallArms, 7)]
            : [Line(SmallArms, 1), Line(fault == "license" ? AirDefense : Vehicles, 1)];
        var (ok, _, err, _) = _actions.TrySubmitProcurement(id, state, p.Id, new(lines));
        Assert.False(ok);
        Assert.Equal(error, err);
        var me = host.Seat(id, p.Id);
        Assert.Equal(p.Capital, me.Capital);
        // Inventory is still empty, so a refusal applies no part of the order, not even a first
        // line that alone would pass.
        Assert.Empty(me.Inventory);
    }

    [Fact]
    public void A_second_submission_on_the_same_snapshot_is_checked_against_what_the_first_spent()
    {
        var p = TestData.Player(Uid(), 60, 0, (SmallArms, 5));
        var state = TestData.State(GamePhase.Procurement, [p], [TestData.Country("AAA")]);
        var id = host.NewGame(state);
        var buy = new ProcurementMessage([Line(Vehicles, 1)]); // 35 of 60
        Assert.True(_actions.TrySubmitProcurement(id, state, p.Id, buy).Ok);
        // Both calls pass the same stale snapshot; the repeat is refused only because the service
        // checks the stored game, where 60 − 35 = 25 is left.
        Assert.Equal("INSUFFICIENT_CAPITAL", _actions.TrySubmitProcurement(id, state, p.Id, buy).Error);
        Assert.Equal(25, host.Seat(id, p.Id).Capital);

        // The sale half starts from the stored game, now holding the 25, switched to Sales through
        // Games.Set.
        state = host.Stored(id) with { Phase = GamePhase.Sales };
        Games.Set(id, state);
        var sale = Sale(SaleType.Open, "AAA", null, (SmallArms, 5));
        Assert.True(_actions.TrySubmitOrder(id, state, p.Id, p.Id, sale).Ok);
        // The first sale took all 5 small arms, so the repeat on the same snapshot finds none, and
        // only one sale is queued.
        Assert.Equal("INSUFFICIENT_INVENTORY", _actions.TrySubmitOrder(id, state, p.Id, p.Id, sale).Error);
        Assert.Equal(0, host.Seat(id, p.Id).Inventory["SmallArms"]);
        Assert.Equal(1, Games.CountPendingActionsForPlayer(p.Id));
    }

    [Fact]
    public void Order_takes_stock_and_queues_a_pending_action()
    {
        var p = TestData.Player(Uid(), 500, 0, (SmallArms, 5));
        var state = TestData.State(GamePhase.Sales, [p], [TestData.Country("AAA")]);
        var id = host.NewGame(state);
        var (ok, _, err, _) = _actions.TrySubmitOrder(id, state, p.Id, p.Id, Sale(SaleType.Open, "AAA", null, (SmallArms, 3)));
        Assert.True(ok, err);
        // Stock leaves the seat at submission, 5 − 3 = 2, while the sale itself waits as one
        // pending action.
        Assert.Equal(2, host.Seat(id, p.Id).Inventory["SmallArms"]);
        Assert.Equal(1, Games.CountPendingActionsForPlayer(p.Id));
    }

    [Fact]
    public void Order_bound_to_a_listed_order_fills_and_claims_it_and_is_trimmed_to_what_it_still_takes()
    {
        var p = TestData.Player(Uid(), 500, 0, (SmallArms, 10));
        var state = TestData.State(GamePhase.Sales, [p], [TestData.Country("AAA")]);
        var id = host.NewGame(state, Order("o", "AAA", SmallArms, 6));
        var first = _actions.TrySubmitOrder(id, state, p.Id, p.Id, Sale(SaleType.Open, "AAA", "o", (SmallArms, 4)));
        Assert.True(first.Ok, first.Error);
        Assert.Equal(4, Games.GetOrderFilled(id, "o"));
        // The first bound sale fills 4 of the order's 6 and claims it for p.
        Assert.Equal(p.Id, Games.GetOrderOwner(id, "o").OwnerId);
        // Only 2 remain: the second 4-unit sale delivers (and takes from stock) only 2.
        var second = _actions.TrySubmitOrder(id, first.State, p.Id, p.Id, Sale(SaleType.Open, "AAA", "o", (SmallArms, 4)));
        Assert.True(second.Ok, second.Error);
        Assert.Equal(6, Games.GetOrderFilled(id, "o"));
        // The second delivers only the 2 still open, so stock goes 10 − 4 − 2 = 4 rather than 2.
        Assert.Equal(4, host.Seat(id, p.Id).Inventory["SmallArms"]);
    }

    [Theory]
    [InlineData("phase", "WRONG_PHASE")]
    [InlineData("empty", "EMPTY_ORDER")]
    [InlineData("stock", "INSUFFICIENT_INVENTORY")]
    [InlineData("cap", "SALE_ACTION_CAP_EXCEEDED")]
    [InlineData("ceasefire", "CEASEFIRE_ACTIVE")]
    [InlineData("sanctions", "SANCTIONS_SUSPENDED")]
    [InlineData("dual", "DUAL_SUPPLY_BLOCKED")]
    [InlineData("locked", "ORDER_LOCKED")]
    public void Order_refusals_leave_stock_and_queue_alone(string fault, string error)
    {
        var p = TestData.Player(Uid(), 500, 0, (SmallArms, 5)) with
        {
            SanctionsRoundsRemaining = fault == "sanctions" ? 1 : 0,
            // Supplied BBB this round; AAA's order names BBB as its target, so the two are opposed.
            RecentSupply = fault == "dual" ? new() { ["BBB"] = 1 } : new(),
        };
        var rival = TestData.Player(Uid(), 500, 0, (SmallArms, 5));
        var state = TestData.State(fault == "phase" ? GamePhase.Procurement : GamePhase.Sales, [p, rival], [TestData.Country("AAA"), TestData.Country("BBB")])
            with { Ceasefires = fault == "ceasefire" ? [Ceasefire("AAA", "BBB")] : [] };
        // Order o is for AAA with BBB as its target; the stock, locked and cap cases sell against
        // it.
        var id = host.NewGame(state, Order("o", "AAA", SmallArms) with { TargetIsos = ["BBB"] });
        var one = Sale(SaleType.Open, "AAA", null, (SmallArms, 1));
        if (fault == "locked")
            Assert.True(_actions.TrySubmitOrder(id, state, rival.Id, rival.Id, one with { OrderId = "o" }).Ok);
        for (int i = 0; fault == "cap" && i < 2; i++) // class 0 allows two sale actions per round
        {
            var r = _actions.TrySubmitOrder(id, state, p.Id, p.Id, one);
            Assert.True(r.Ok, r.Error);
            state = r.State;
        }
        // Read after setup, so the cap and locked cases compare against what those steps already
        // took and queued.
        int stock = host.Seat(id, p.Id).Inventory["SmallArms"], pending = Games.CountPendingActionsForPlayer(p.Id);

        var msg = fault switch
        {
            "empty" => one with { Weapons = [] },
            "stock" => Sale(SaleType.Open, "AAA", "o", (SmallArms, 6)),
            "locked" or "cap" => one with { OrderId = "o" },
            _ => one,
        };
        // Fill and owner of o are recorded too, so a refused bound sale must neither fill nor
        // claim it.
        var contract = (Games.GetOrderFilled(id, "o"), Games.GetOrderOwner(id, "o"));
        var (ok, _, err, _) = _actions.TrySubmitOrder(id, state, p.Id, p.Id, msg);
        Assert.False(ok);
        Assert.Equal(error, err);
        Assert.Equal(stock, host.Seat(id, p.Id).Inventory["SmallArms"]);
        Assert.Equal(pending, Games.CountPendingActionsForPlayer(p.Id));
        Assert.Equal(contract, (Games.GetOrderFilled(id, "o"), Games.GetOrderOwner(id, "o")));
    }

    [Fact]
    public void Gray_channel_sale_without_sanctions_can_still_be_exposed()
    {
        var p = TestData.Player(Uid(), 500, 2, (SmallArms, 5)) with { Reputation = 50 };
        var state = TestData.State(GamePhase.Sales, [p], [TestData.Country("AAA")]);
        var id = host.NewGame(state);
        // Licence 2 and no sanctions; draw 0.0 lies below any exposure chance above zero, so the
        // sale is exposed yet still accepted.
        var (ok, _, err, _) = _actions.TrySubmitOrder(id, state, p.Id, p.Id, Sale(SaleType.GrayChannel, "AAA", null, (SmallArms, 2)), new Rng(0.0));
        Assert.True(ok, err);
        // Exposure shows here only as a reputation drop from 50.
        Assert.True(host.Seat(id, p.Id).Reputation < 50);
    }

    [Fact]
    public void Order_while_sanctioned_still_moves_through_the_gray_channel()
    {
        var p = TestData.Player(Uid(), 500, 2, (SmallArms, 5)) with { SanctionsRoundsRemaining = 1 };
        var state = TestData.State(GamePhase.Sales, [p], [TestData.Country("AAA")]);
        var id = host.NewGame(state);
        // Draw 0.99 is above the 0.45 exposure chance: not exposed.
        var (ok, _, err, _) = _actions.TrySubmitOrder(id, state, p.Id, p.Id, Sale(SaleType.GrayChannel, "AAA", null, (SmallArms, 2)), new Rng(0.99));
        Assert.True(ok, err);
        // 2 of the 5 left stock despite the sanctions, and one sale is queued.
        Assert.Equal(3, host.Seat(id, p.Id).Inventory["SmallArms"]);
        Assert.Equal(1, Games.CountPendingActionsForPlayer(p.Id));
    }
}

/// <summary>
/// Starts the scripted bots with OnPhaseStartAsync and, where they act on their own, waits on the
/// stored game with WaitFor.
/// </summary>
public class ScriptedBotPlayerServiceTests(BotProgramHost host) : IClassFixture<BotProgramHost>
{
    private readonly ScriptedBotPlayerService _bots = host.Get<ScriptedBotPlayerService>();
    /// <summary>
    /// Recomputed on every read: two minutes from now in Unix milliseconds.
    /// </summary>
    private static long EndsAt => DateTimeOffset.UtcNow.AddMinutes(2).ToUnixTimeMilliseconds();

    [Fact]
    public async Task Procurement_buys_stock_marks_the_only_seat_ready_and_the_phase_advances()
    {
        var bot = TestData.Player(Uid(), 500) with { Archetype = BotArchetype.AggressiveProfiteer };
        var state = TestData.State(GamePhase.Procurement, [bot]);
        var id = host.NewGame(state);
        try
        {
            await _bots.OnPhaseStartAsync(id, state with { Id = id }, GamePhase.Procurement, EndsAt);
            // With one seat, its readiness should end Procurement; the wait accepts a later phase
            // or a later round.
            await ServerFactory.WaitFor(() => host.Stored(id) is var s && (s.Phase != GamePhase.Procurement || s.Round > 1), 5, "leaving Procurement");
            var me = host.Seat(id, bot.Id);
            Assert.True(me.Capital < 500, $"capital {me.Capital}");
            Assert.True(me.Inventory.Values.Sum() > 0);
        }
        finally
        {
            // Hand the seat to a (never ready) human so the bots stop driving the game on.
            host.Games.Mutate(id, s => s with { Players = s.Players.Select(p => p with { Archetype = null }).ToList() }, out _, state);
        }
    }

    [Fact]
    public async Task Sales_sells_into_a_listed_order_and_queues_the_sale()
    {
        // An LLM seat that has not acted yet holds the phase open, so the queued sale stays observable.
        var bot = TestData.Player(Uid(), 500, 0, (SmallArms, 5)) with { Archetype = BotArchetype.CautiousBalanced };
        var llm = TestData.Player(Uid()) with { Provider = BotProvider.Claude };
        var state = TestData.State(GamePhase.Sales, [bot, llm], [TestData.Country("AAA", 50)]);
        var id = host.NewGame(state, Order("o", "AAA", SmallArms, 3));
        await _bots.OnPhaseStartAsync(id, state with { Id = id }, GamePhase.Sales, EndsAt);
        // 3 is the order's whole quantity: the bot sold 3 of its 5, leaving 2, and owns the order.
        await ServerFactory.WaitFor(() => host.Games.GetOrderFilled(id, "o") == 3, 5, "the order filled");
        Assert.Equal(1, host.Games.CountPendingActionsForPlayer(bot.Id));
        Assert.Equal(2, host.Seat(id, bot.Id).Inventory["SmallArms"]);
        Assert.Equal(bot.Id, host.Games.GetOrderOwner(id, "o").OwnerId);
        Assert.True(host.Games.IsReady(id, bot.Id));
        Assert.Equal(GamePhase.Sales, host.Stored(id).Phase);
    }

    [Theory]
    [InlineData("active", GamePhase.Sales)] // the phase timer has already moved the game on
    [InlineData("eliminated", GamePhase.Procurement)]
    public async Task A_seat_out_of_play_or_out_of_its_phase_neither_buys_nor_marks_ready(string status, GamePhase live)
    {
        var bot = TestData.Player(Uid(), 500) with { Archetype = BotArchetype.AggressiveProfiteer, Status = status };
        var human = TestData.Player(Uid()); // never ready, so the phase holds
        var snapshot = TestData.State(GamePhase.Procurement, [bot, human]);
        // The service gets a Procurement snapshot while the stored game is in Sales (active case)
        // or still in Procurement with the bot eliminated; either way capital and readiness must
        // stay untouched.
        var id = host.NewGame(snapshot with { Phase = live });
        await _bots.OnPhaseStartAsync(id, snapshot with { Id = id }, GamePhase.Procurement, EndsAt);
        Assert.Equal(500, host.Seat(id, bot.Id).Capital);
        Assert.False(host.Games.IsReady(id, bot.Id));
    }
}
