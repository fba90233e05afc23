/*
 * Unit tests for the remaining simulation helpers: spread, endings, conflict sides, peacekeeping,
 * covert exposure, profit, proliferation, blowback, the city catalog and TensionModelHelpers. This
 * class also defines the fixtures SimulationConflictTests imports statically: one BalanceConfig
 * from defaults, the scripted Draws random source, a tolerance check, and builders for a world and
 * an armed country. Each test calls one static method with hand-set inputs and checks the exact
 * numbers the default balance yields, so changing a default value shows up here.
 */
using ArmsFair.Server.Services;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Tests;

public class SimulationTests
{
    /// <summary>
    /// Built once and shared; tests needing other values copy it with a with expression instead of
    /// changing it.
    /// </summary>
    internal static readonly BalanceConfig Cfg = BalanceConfig.FromDefaults();

    // Scripted draws; repeats the last value, throws when given none.
    internal sealed class Draws(params double[] values) : Random
    {
        /// <summary>
        /// Advances on each draw, so the order in which the code under test draws decides which
        /// value each step sees.
        /// </summary>
        private int _i;
        /// <summary>
        /// NextDouble returns this Sample, so draws are served from the listed values in order.
        /// </summary>
        protected override double Sample() => _i < values.Length ? values[_i++] : values[^1];
    }

    /// <summary>
    /// The range is inclusive at both ends, and the 1e-3 default absorbs float rounding in the
    /// engines' arithmetic.
    /// </summary>
    internal static void Near(double expected, double actual, double tol = 1e-3) =>
        Assert.InRange(actual, expected - tol, expected + tol);

    /// <summary>
    /// Every world starts in the Consequences phase with the given players and countries.
    /// </summary>
    internal static GameState World(IEnumerable<PlayerProfile> players, params CountryState[] countries) =>
        TestData.State(GamePhase.Consequences, players, countries);

    /// <summary>
    /// Replaces the whole WeaponSupply with the listed stock keyed by enum name, leaving seller
    /// ledgers as TestData built them.
    /// </summary>
    internal static CountryState Armed(CountryState c, params (WeaponCategory W, int Qty)[] stock) =>
        c with { WeaponSupply = stock.ToDictionary(s => s.W.ToString(), s => s.Qty) };

    // ── SpreadEngine ──

    [Fact]
    public void SpreadChance_FloorsBeforeInstabilityMultiplier_AndCapsAfterIt()
    {
        // 0.075 is the 0.05 floor times 1.5 with the last flag set; without it the floor stays
        // 0.05, and the other flag alone gives 0.07.
        Near(0.075, SpreadEngine.ComputeSpreadChance(0, 0, 0, false, true, Cfg));
        Near(0.05, SpreadEngine.ComputeSpreadChance(0, 0, 0, false, false, Cfg));
        Near(0.07, SpreadEngine.ComputeSpreadChance(0, 0, 0, true, false, Cfg));
        Near(0.5, SpreadEngine.ComputeSpreadChance(19, 0, 0, false, true, Cfg)); // 0.4 × 1.5 = 0.6, capped
    }

    [Fact]
    public void ComputeSpreads_ReturnsNeighboursWhoseDrawFallsUnderTheChance()
    {
        // One draw per neighbour in order: 0.1 and 0.2 fall under 0.5, while 0.9 does not.
        var hit = SpreadEngine.ComputeSpreads("UKR", ["POL", "BLR", "MDA"], 0.5f, new Draws(0.1, 0.9, 0.2)).ToList();
        Assert.Equal(["POL", "MDA"], hit);
    }

    // ── EndingChecker ──

    [Fact]
    public void Check_DoomsdayOutranksAWorldThatAlsoMeetsPeace()
    {
        // CivilianCost 100 yields doomsday, even though p1's 60 contribution and vote would meet
        // peace.
        var s = World([TestData.Player("p1") with { PeaceContribution = 60 }]) with { Tracks = new WorldTracks { CivilianCost = 100 } };
        Assert.Equal("doomsday", EndingChecker.Check(s, ["p1"], Cfg)?.Type);
    }

    [Fact]
    public void Check_WorldPeaceNeedsEveryActiveVoteAndAFullMeter()
    {
        // Two contributions of 30 fill the meter, but peace needs both active players' votes; at
        // 10 each the meter falls short even with every vote.
        var s = World([TestData.Player("p1") with { PeaceContribution = 30 }, TestData.Player("p2") with { PeaceContribution = 30 }]);
        Assert.Null(EndingChecker.Check(s, ["p1"], Cfg));
        Assert.Equal("world_peace", EndingChecker.Check(s, ["p1", "p2"], Cfg)?.Type);
        var shortMeter = s with { Players = s.Players.Select(p => p with { PeaceContribution = 10 }).ToList() };
        Assert.Null(EndingChecker.Check(shortMeter, ["p1", "p2"], Cfg));
    }

    [Fact]
    public void Check_IgnoresEliminatedPlayersVotesBothWays()
    {
        // p2 is eliminated, so p1's vote alone is every active vote, while p2's vote counts for
        // nothing; with nobody active there is no peace.
        var s = World([TestData.Player("p1") with { PeaceContribution = 60 }, TestData.Player("p2") with { Status = "eliminated" }]);
        Assert.Equal("world_peace", EndingChecker.Check(s, ["p1"], Cfg)?.Type);
        Assert.Null(EndingChecker.Check(s, ["p2"], Cfg));
        var nobodyActive = s with { Players = s.Players.Select(p => p with { Status = "eliminated" }).ToList() };
        Assert.Null(EndingChecker.Check(nobodyActive, ["p1", "p2"], Cfg));
    }

    // ── ConflictSides ──

    [Fact]
    public void AreOpposed_SeededTimelineInBothDirections()
    {
        var s = World([]);
        // The seeded pair is opposed in either order, and a country is never opposed to itself.
        Assert.True(ConflictSides.AreOpposed(s, "RUS", "UKR"));
        Assert.True(ConflictSides.AreOpposed(s, "UKR", "RUS"));
        Assert.False(ConflictSides.AreOpposed(s, "RUS", "DEU"));
        Assert.False(ConflictSides.AreOpposed(s, "RUS", "RUS"));
    }

    [Fact]
    public void AreOpposed_CeasefireAndOrderTargetsLinkAPair()
    {
        var s = World([]) with { Ceasefires = [new CeasefireAgreement { Id = "c", AggressorIso = "DEU", TargetIso = "FRA", Status = "active" }] };
        // An active DEU–FRA ceasefire links the pair, even when asked in reverse order.
        Assert.True(ConflictSides.AreOpposed(s, "FRA", "DEU"));

        var orders = new[]
        {
            new CountryOrder { CountryIso = "JPN", TargetIsos = null },
            new CountryOrder { CountryIso = "JPN", TargetIsos = ["USA"] },
        };
        // The order with null TargetIsos is skipped; the second links JPN to USA, asked from the
        // target's side.
        Assert.True(ConflictSides.AreOpposed(World([]), "USA", "JPN", orders));
        Assert.False(ConflictSides.AreOpposed(World([]), "USA", "GBR", orders));
    }

    [Fact]
    public void AreOpposed_DerivesWarsFromAdjacencyOnlyWhenGiven()
    {
        var s = World([], TestData.Country("DEU", 85), TestData.Country("FRA", 65));
        var adj = new Dictionary<string, string[]> { ["DEU"] = ["FRA"], ["FRA"] = ["DEU"] };
        // Adjacent countries at tensions 85 and 65 count as opposed only when the adjacency map is
        // passed.
        Assert.True(ConflictSides.AreOpposed(s, "FRA", "DEU", null, adj));
        Assert.False(ConflictSides.AreOpposed(s, "FRA", "DEU"));
    }

    // ── PeacekeepingEngine ──

    [Fact]
    public void PeacekeepingCost_IsTheLargerOfFlatFeeAndShareOfCapital()
    {
        // The share gives 100 of 2000 (and 25 of 500 below), 5%; at 50 capital the flat 10 is
        // larger.
        Assert.Equal(100, PeacekeepingEngine.Cost(Cfg, 2000));
        Assert.Equal(10, PeacekeepingEngine.Cost(Cfg, 50));
    }

    [Fact]
    public void Invest_ChargesRelievesTracksAndDropsCreditFromPreInvestmentOdds()
    {
        var players = new[] { "p1", "p2", "p3", "p4" }.Select(id => TestData.Player(id));
        var s = World(players) with { Round = 3, Tracks = new WorldTracks { Instability = 30, GeoTension = 20 } };

        // Drop chance 0.41 before the investment, 0.396 after it.
        var (ns, cost, dropped, err) = PeacekeepingEngine.Invest(s, "p1", Cfg, new Draws(0.40));

        Assert.Null(err);
        // 25 is the share of the player's 500 capital, which ends at 475.
        Assert.Equal(25, cost);
        // A draw of 0.40 lies between the post-investment odds of 0.396 and the pre-investment
        // odds of 0.41, so a drop proves the earlier odds are used.
        Assert.True(dropped);
        var p = ns.Players.Single(x => x.Id == "p1");
        Assert.Equal(475, p.Capital);
        Assert.Equal(1, p.PeaceCredits);
        Assert.Equal(3f, p.PeaceContribution);
        Assert.Equal((3, 1, 1), (p.LastPeacekeepingRound, p.PeacekeepingActionsThisRound, p.PeacekeepingInvestmentsTotal));
        // Instability goes 30 → 28 and GeoTension 20 → 19.
        Near(28, ns.Tracks.Instability);
        Near(19, ns.Tracks.GeoTension);

        // A second investment in round 3 is refused with the state untouched; in round 4 it is
        // allowed again.
        var again = PeacekeepingEngine.Invest(ns, "p1", Cfg, new Draws(0.9));
        Assert.Equal("PEACEKEEPING_ALREADY_USED", again.Error);
        Assert.Same(ns, again.NewState);
        Assert.Null(PeacekeepingEngine.Invest(ns with { Round = 4 }, "p1", Cfg, new Draws(0.9)).Error);
    }

    [Fact]
    public void Invest_RefusesPoorOrUnknownPlayer()
    {
        var s = World([TestData.Player("p1", capital: 5)]);
        var r = PeacekeepingEngine.Invest(s, "p1", Cfg, new Draws(0.0));
        // The refusal still reports the cost, the flat 10 against 5 capital.
        Assert.Equal(("INSUFFICIENT_CAPITAL", 10), (r.Error, r.Cost));
        Assert.Same(s, r.NewState);
        Assert.Equal("PLAYER_NOT_FOUND", PeacekeepingEngine.Invest(s, "nobody", Cfg, new Draws(0.0)).Error);
    }

    // ── CovertExposure ──

    [Fact]
    public void ApplyExposurePenalty_HitsReputationSanctionsDoomAndClampsCivilianCost()
    {
        var p = TestData.Player("p1") with { SanctionsRoundsRemaining = 1, DoomContribution = 2 };
        var (up, tracks, evt) = CovertExposure.ApplyExposurePenalty(p, new WorldTracks { CivilianCost = 98 }, Cfg, "gray channel");

        // Reputation falls to 60, sanctions go 1 → 2 and doom 2 → 7, while CivilianCost 98 is held
        // at 100.
        Assert.Equal((60, 2, 7f), (up.Reputation, up.SanctionsRoundsRemaining, up.DoomContribution));
        Assert.Equal(100f, tracks.CivilianCost);
        Assert.Equal(("covert_exposed", "p1"), (evt.Type, evt.PlayerId));
        // The message names the player id upper-cased along with the channel used.
        Assert.Contains("P1", evt.Message);
        Assert.Contains("gray channel", evt.Message);
    }

    // ── ProfitEngine ──

    [Fact]
    public void Calculate_PaysNothingForPeaceBrokerOrCollapsedCountry()
    {
        // A PeaceBroker sale and a collapsed country both pay zero.
        Assert.Equal(0, ProfitEngine.Calculate(WeaponCategory.Vehicles, CountryStage.War, SaleType.PeaceBroker, false, 0, 0, Cfg));
        Assert.Equal(0, ProfitEngine.Calculate(WeaponCategory.Vehicles, CountryStage.Collapse, SaleType.Open, false, 0, 0, Cfg));
    }

    [Fact]
    public void Calculate_StageBelowOneScalesOnlyTheMargin_AtOrAboveOneTheWholeProfit()
    {
        // Below a stage multiplier of 1 only the 25 margin is scaled; at War the whole 60 is
        // scaled to 90.
        Assert.Equal(55, ProfitEngine.Calculate(WeaponCategory.Vehicles, CountryStage.UnstablePeace, SaleType.Open, false, 0, 0, Cfg)); // 35 + 25 × 0.8
        Assert.Equal(90, ProfitEngine.Calculate(WeaponCategory.Vehicles, CountryStage.War, SaleType.Open, false, 0, 0, Cfg));
    }

    [Fact]
    public void Calculate_AppliesHeatRelationshipCovertAndDualSupplyMultipliers()
    {
        // From the 60 Conflict base, covert gives 84, dual supply gives 120, and the heat and
        // relationship case gives 75 from 74.52.
        Assert.Equal(84, ProfitEngine.Calculate(WeaponCategory.Vehicles, CountryStage.Conflict, SaleType.Covert, false, 0, 0, Cfg));
        Assert.Equal(75, ProfitEngine.Calculate(WeaponCategory.Vehicles, CountryStage.Conflict, SaleType.Open, false, 60, 5, Cfg)); // 60 × 1.15 × 1.08
        Assert.Equal(120, ProfitEngine.Calculate(WeaponCategory.Vehicles, CountryStage.Conflict, SaleType.Open, true, 0, 0, Cfg));
    }

    [Fact]
    public void Calculate_NeverPaysBelowBaseCost()
    {
        // Stable AidCover: 50 × 0.6 = 30, lifted to the cost of 35.
        Assert.Equal(35, ProfitEngine.Calculate(WeaponCategory.Vehicles, CountryStage.Stable, SaleType.AidCover, false, 0, 0, Cfg));
    }

    // ── ProliferationEngine ──

    [Fact]
    public void Run_AssemblesWarheadConsumesPartsCreditsSellersAndRaisesGeoTension()
    {
        // AAA at tier 2 holds parts from two sellers, while BBB has a component but no fissile
        // material.
        var aaa = TestData.Country("AAA") with
        {
            CapacityTier = 2,
            WeaponSupply = new() { ["IcbmComponents"] = 2, ["FissileMaterials"] = 1 },
            WeaponSupplyBySeller = new()
            {
                ["IcbmComponents"] = new() { ["s1"] = 1, ["s2"] = 2 },
                ["FissileMaterials"] = new() { ["s1"] = 1 },
            },
        };
        var bbb = Armed(TestData.Country("BBB"), (WeaponCategory.IcbmComponents, 1));

        // Tier 2 makes the chance 0.2, so a draw of 0.15 assembles.
        var r = ProliferationEngine.Run([aaa, bbb], new WorldTracks { GeoTension = 20 }, Cfg, new Draws(0.15));

        var a = r.Countries.Single(c => c.Iso == "AAA");
        // One component and the fissile material are consumed to make one warhead.
        Assert.Equal((1, 0, 1), (a.WeaponSupply["IcbmComponents"], a.WeaponSupply["FissileMaterials"], a.WeaponSupply["NuclearWarhead"]));
        // The component comes out of s2's ledger (2 → 1).
        Assert.Equal(new Dictionary<string, int> { ["s1"] = 1, ["s2"] = 1 }, a.WeaponSupplyBySeller["IcbmComponents"]);
        // The warhead is credited to both sellers whose parts went in: s2 for the component and s1
        // for the fissile material.
        Assert.Equal(new Dictionary<string, int> { ["s2"] = 1, ["s1"] = 1 }, a.WeaponSupplyBySeller["NuclearWarhead"]);
        // One assembly raises GeoTension 20 → 30.
        Assert.Equal(30f, r.Tracks.GeoTension);
        Assert.Equal("AAA", Assert.Single(r.Events).Iso);
        // The input keeps 2 components, and BBB, which cannot assemble, comes back as the same
        // instance.
        Assert.Equal(2, aaa.WeaponSupply["IcbmComponents"]);
        Assert.Same(bbb, r.Countries.Single(c => c.Iso == "BBB"));

        // At tier 0 the same 0.15 draw assembles nothing and leaves GeoTension alone.
        var tier0 = ProliferationEngine.Run([aaa with { CapacityTier = 0 }], new WorldTracks { GeoTension = 20 }, Cfg, new Draws(0.15));
        Assert.Empty(tier0.Events);
        Assert.Equal(20f, tier0.Tracks.GeoTension);
    }

    // ── BlowbackEngine ──

    [Fact]
    public void TraceChance_AddsModifiersToBaseAndFloorsAtZero()
    {
        // Each expected chance is the base plus the listed modifiers; in the last case a
        // gray-channel modifier of −1 drives the sum negative, which is floored to 0.
        Near(0.3, BlowbackEngine.ComputeTraceChance(WeaponCategory.Vehicles, SaleType.Covert, false, false, false, false, CountryStage.Crisis, Cfg));
        Near(0.2, BlowbackEngine.ComputeTraceChance(WeaponCategory.Vehicles, SaleType.Open, true, false, false, false, CountryStage.Conflict, Cfg));
        Near(0.45, BlowbackEngine.ComputeTraceChance(WeaponCategory.FighterJets, SaleType.Covert, false, false, false, false, CountryStage.Crisis, Cfg with { TraceModCrisis = 0.15f }));
        Near(0.3, BlowbackEngine.ComputeTraceChance(WeaponCategory.Vehicles, SaleType.Open, false, false, true, true, CountryStage.War, Cfg));
        Assert.Equal(0f, BlowbackEngine.ComputeTraceChance(WeaponCategory.SmallArms, SaleType.GrayChannel, false, true, false, false, CountryStage.Stable, Cfg with { TraceModGrayChannel = -1f }));
    }

    [Fact]
    public void RepLoss_AddsCovertAndDualSupplyBonuses()
    {
        // Open Vehicles loses 4, and covert with dual supply adds both bonuses for 10.
        Assert.Equal(4, BlowbackEngine.ComputeRepLoss(WeaponCategory.Vehicles, SaleType.Open, false, Cfg));
        Assert.Equal(10, BlowbackEngine.ComputeRepLoss(WeaponCategory.Vehicles, SaleType.Covert, true, Cfg));
    }

    [Fact]
    public void IsTraced_IsAStrictDrawBelowTheChance()
    {
        // The comparison is strict: draw 0.0 is not below chance 0, while 0.9999 is below 1.
        Assert.False(BlowbackEngine.IsTraced(0f, new Draws(0.0)));
        Assert.True(BlowbackEngine.IsTraced(1f, new Draws(0.9999)));
        Assert.True(BlowbackEngine.IsTraced(0.3f, new Draws(0.29)));
        Assert.False(BlowbackEngine.IsTraced(0.3f, new Draws(0.31)));
    }

    // ── CityPopCatalog ──

    [Fact]
    public void CityPopCatalog_LoadsTheCopiedGeoData()
    {
        // Reads the real city data and expects a UKR capital with a positive E5.
        var ukr = CityPopCatalog.Load()["UKR"];
        Assert.NotEmpty(ukr);
        Assert.Contains(ukr, c => c.IsCapital && c.E5 > 0);
    }

    // ── TensionModelHelpers ──

    [Fact]
    public void PickTier_WalksCumulativeWeights_ShortfallGoesToLastTier()
    {
        float[] w = [0.5f, 0.3f, 0.2f];
        // Cumulative bounds are 0.5, 0.8 and 1.0, so 0.65 lands in tier 1 and 0.1 in tier 0.
        // Weights summing to 0.4 leave 0.9 past the end, which goes to the last tier, and no
        // weights give −1.
        Assert.Equal(1, TensionModelHelpers.PickTier(w, new Draws(0.65)));
        Assert.Equal(0, TensionModelHelpers.PickTier(w, new Draws(0.1)));
        Assert.Equal(1, TensionModelHelpers.PickTier([0.2f, 0.2f], new Draws(0.9)));
        Assert.Equal(-1, TensionModelHelpers.PickTier([], new Draws(0.5)));
    }

    [Fact]
    public void PickWeaponForTier_DrawsFromTheTierPool_OthersFromWmd()
    {
        // The draws 0.0, 0.4 and 0.9 reach each of the three weapons in a tier's pool; tier −1,
        // outside 0–2, uses the WMD pool.
        HashSet<WeaponCategory> Pool(int tier) => [.. new[] { 0.0, 0.4, 0.9 }.Select(d => TensionModelHelpers.PickWeaponForTier(tier, new Draws(d)))];
        Assert.Equal([WeaponCategory.SmallArms, WeaponCategory.Vehicles, WeaponCategory.ClassIIDrones], Pool(0));
        Assert.Equal([WeaponCategory.ClassIVDrones, WeaponCategory.AirDefense, WeaponCategory.CombatHelicopters], Pool(1));
        Assert.Equal([WeaponCategory.FighterJets, WeaponCategory.ClassVDrones, WeaponCategory.CruiseMissiles], Pool(2));
        Assert.Equal([WeaponCategory.IcbmComponents, WeaponCategory.NuclearWarhead, WeaponCategory.FissileMaterials], Pool(-1));
    }

    [Fact]
    public void ComputePrice_ClampsBetweenBaseAndMaxMultiple()
    {
        var cfg = Cfg with { DemandPriceVehicles = 100, PriceTensionFactor = 2, PriceNeighborBonus = 10 };
        // 100 + 40 × 2 + 3 × 10 = 210, capped at twice the base; the negative factor gives 60,
        // held up at the base of 100.
        Assert.Equal(200, TensionModelHelpers.ComputePrice(WeaponCategory.Vehicles, 40, 3, cfg)); // 210 capped
        Assert.Equal(100, TensionModelHelpers.ComputePrice(WeaponCategory.Vehicles, 40, 0, cfg with { PriceTensionFactor = -1 }));
        Assert.Equal(86, TensionModelHelpers.ComputePrice(WeaponCategory.Vehicles, 20, 2, Cfg)); // 70 + 10 + 6
    }

    [Fact]
    public void CombatPower_WeighsByTierAndSkipsDefensiveUnknownAndEmpty()
    {
        var c = TestData.Country("AAA") with
        {
            WeaponSupply = new()
            {
                ["SmallArms"] = 2, ["CruiseMissiles"] = 3, ["NuclearWarhead"] = 1,
                ["AirDefense"] = 5, ["IcbmComponents"] = 4, ["Bogus"] = 7, ["Vehicles"] = -1,
            },
        };
        // AirDefense, IcbmComponents, the unknown Bogus key and the negative Vehicles count add
        // nothing.
        Assert.Equal(15f, TensionModelHelpers.CombatPower(c)); // 2×1 + 3×3 + 1×4
    }

    [Fact]
    public void NeighborPressure_CountsHalfStageFromConflictUp()
    {
        // Only Conflict and War add pressure, giving 3 in total, while UnstablePeace and Stable
        // add none.
        Assert.Equal(3f, TensionModelHelpers.ComputeNeighborPressure([CountryStage.UnstablePeace, CountryStage.Conflict, CountryStage.War]));
        Assert.Equal(0f, TensionModelHelpers.ComputeNeighborPressure([CountryStage.Stable]));
    }

    [Fact]
    public void TierQtyRange_TakesSmallerOfTierLimitAndCapacityCap()
    {
        // The lower bound is 1 in every case, even for tier 9 at capacity 0.
        Assert.Equal((1, 5), TensionModelHelpers.TierQtyRange(0, 1));
        Assert.Equal((1, 10), TensionModelHelpers.TierQtyRange(1, 4));
        Assert.Equal((1, 3), TensionModelHelpers.TierQtyRange(2, 2));
        Assert.Equal((1, 1), TensionModelHelpers.TierQtyRange(9, 0));
    }

    [Fact]
    public void CapacityTier_BandsBoostsAndCollapse()
    {
        int T(string iso, CountryStage st, int tension) => TensionModelHelpers.ComputeCapacityTier(iso, st, tension, Cfg);
        // Collapse gives tier 0 whatever the band or tension.
        Assert.Equal(0, T("UKR", CountryStage.Collapse, 99));
        Assert.Equal(4, T("UKR", CountryStage.Stable, 10));      // TIV 8600
        Assert.Equal(3, T("ISR", CountryStage.Stable, 10));      // TIV 2600
        Assert.Equal(4, T("ISR", CountryStage.War, 85));
        Assert.Equal(2, T("AZE", CountryStage.Conflict, 50));    // TIV 900
        Assert.Equal(2, T("GEO", CountryStage.War, 85));         // TIV 120: boosts do not stack
        Assert.Equal(1, T("RUS", CountryStage.Conflict, 50));    // TIV 40: no band, stage base
        Assert.Equal(3, T("RUS", CountryStage.Crisis, 70));
        Assert.Equal(3, T("RUS", CountryStage.War, 85));
        Assert.Equal(0, T("ZZZ", CountryStage.Stable, 10));
    }
}
