/*
 * Unit tests for four conflict engines: coups (CoupEngine), attrition between warring countries
 * (LanchesterEngine), ceasefires (CeasefireEngine) and weapon strikes (WeaponUseEngine). Each test
 * builds a GameState or country list with TestData and the helpers imported from SimulationTests
 * (World, Armed, Cfg, Near). It passes scripted Draws in place of a random source and checks exact
 * numbers in the returned state. Several tests also assert that input records keep their values,
 * or that a refused action hands back the very same state instance.
 */
using ArmsFair.Server.Services;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;
using static ArmsFair.Server.Tests.SimulationTests;

namespace ArmsFair.Server.Tests;

public class SimulationConflictTests
{
    // ── CoupEngine ──

    private static GameState CoupWorld(params PlayerProfile[] players) =>
        World(players, TestData.Country("UKR", 20)) with { Round = 4, Tracks = new WorldTracks { Instability = 50 } };

    [Fact]
    public void AddVote_FoundingVoteRollsTitheChargesCapital_DuplicateRefused()
    {
        // p1 has 2000 capital and 4 AirDefense, enough for the cost and any tithe up to 3.
        var s = CoupWorld(TestData.Player("p1", 2000, 0, (WeaponCategory.AirDefense, 4)));
        // Draws: tier 1 (0.6), AirDefense (index 1), quantity 3 of 1..3.
        var (ns, err) = CoupEngine.AddVote(s, "UKR", "p1", Cfg, new Draws(0.6, 0.5, 0.99));

        Assert.Null(err);
        var p = ns.Players.Single();
        Assert.Equal(1820, p.Capital); // 2000 × 0.05 × 1.2 × 1.5 = 180
        // Stock falls 4 → 1 because the rolled tithe of 3 AirDefense is taken from the founder.
        Assert.Equal(1, p.Inventory["AirDefense"]);
        Assert.Equal(1, p.CoupsBacked);
        var coup = Assert.Single(ns.Coups);
        Assert.Equal(("coup-UKR-4", WeaponCategory.AirDefense, 3), (coup.Id, coup.TitheCategory, coup.TitheQuantity));
        Assert.Equal(["p1"], coup.Votes);

        // The duplicate is refused, and the state passed in comes back as the same instance.
        var (again, dupErr) = CoupEngine.AddVote(ns, "UKR", "p1", Cfg, new Draws(0.0));
        Assert.Equal("You already backed this coup.", dupErr);
        Assert.Same(ns, again);
    }

    [Fact]
    public void AddVote_FollowerPaysFounderTitheAndOwnCost()
    {
        var s = CoupWorld(TestData.Player("p1", 2000, 0, (WeaponCategory.AirDefense, 4)), TestData.Player("p2", 100, 0, (WeaponCategory.AirDefense, 3)));
        // An empty Draws throws if sampled, so passing it also proves a follower's vote makes no
        // random draw.
        var (founded, _) = CoupEngine.AddVote(s, "UKR", "p1", Cfg, new Draws(0.6, 0.5, 0.99));
        var (ns, err) = CoupEngine.AddVote(founded, "UKR", "p2", Cfg, new Draws());

        Assert.Null(err);
        var p2 = ns.Players.Single(p => p.Id == "p2");
        // p2 pays exactly what it holds: the $50M cost takes its 100 capital to 50, and the
        // founder's tithe of 3 AirDefense leaves 0.
        Assert.Equal((50, 0), (p2.Capital, p2.Inventory["AirDefense"]));
        Assert.Equal(["p1", "p2"], Assert.Single(ns.Coups).Votes);
    }

    [Fact]
    public void AddVote_RefusesWithoutCapitalOrTithe()
    {
        // poor has 40 capital against a $50M cost; bare has capital but holds no weapons at all.
        var s = CoupWorld(TestData.Player("poor", 40, 0, (WeaponCategory.SmallArms, 9)), TestData.Player("bare", 2000));
        var (s1, e1) = CoupEngine.AddVote(s, "UKR", "poor", Cfg, new Draws(0.0));
        Assert.Equal("Backing this coup costs $50M. Not enough capital.", e1);
        // Each refusal returns the input state unchanged and as the same instance.
        Assert.Same(s, s1);

        var (s2, e2) = CoupEngine.AddVote(s, "UKR", "bare", Cfg, new Draws(0.0));
        Assert.Equal("The syndicate demands 1x SmallArms as a tithe. You have 0.", e2);
        Assert.Same(s, s2);
    }

    /// <summary>
    /// Seeds a single proposal with id c1 for the current round; the listed ids are its backers.
    /// </summary>
    private static GameState WithCoup(GameState s, string target, params string[] votes) =>
        s with { Coups = [new CoupProposal { Id = "c1", TargetIso = target, ProposedRound = s.Round, Votes = votes.ToList() }] };

    [Fact]
    public void Resolve_SuccessRaisesTargetToAtLeastOpenMaxAndClearsProposals()
    {
        var s = WithCoup(World([TestData.Player("p1")], TestData.Country("XXX", 20)), "XXX", "p1");
        var events = new List<GameEvent>();
        var changes = new List<CountryChange>();

        // A draw of 0.0 falls under any positive success chance.
        var ns = CoupEngine.Resolve(s, Cfg, new Draws(0.0), events, changes);

        var x = ns.Countries.Single();
        // Tension rises from 20 to 60, moving the country into Crisis at capacity tier 2.
        Assert.Equal((60, CountryStage.Crisis, 2), (x.Tension, x.Stage, x.CapacityTier));
        Assert.Equal(new CountryChange("XXX", 1, 3, 60), Assert.Single(changes));
        Assert.Equal(("coup_result", "XXX"), (Assert.Single(events).Type, events[0].Iso));
        // Resolution clears the proposal whatever the outcome.
        Assert.Empty(ns.Coups);
    }

    [Fact]
    public void Resolve_ExposedFailurePenalisesOnlyBackers()
    {
        var s = WithCoup(World([TestData.Player("p1"), TestData.Player("p2")], TestData.Country("XXX", 20)), "XXX", "p1");
        var events = new List<GameEvent>();

        // Chance 0.5: 0.9 fails, then 0.65 of the fail weights lands in FailExposed.
        var ns = CoupEngine.Resolve(s, Cfg, new Draws(0.9, 0.65), events);

        // Only the backer p1 drops to reputation 60 with one sanctioned round, while p2's record
        // is the very same instance.
        Assert.Equal((60, 1), (ns.Players[0].Reputation, ns.Players[0].SanctionsRoundsRemaining));
        Assert.Same(s.Players[1], ns.Players[1]);
        Assert.Equal((5f, 0f), (ns.Tracks.CivilianCost, ns.Tracks.GeoTension));
        Assert.Equal(20, ns.Countries.Single().Tension);
        // The exposure event is raised before the coup result.
        Assert.Equal(["covert_exposed", "coup_result"], events.Select(e => e.Type));
        Assert.Empty(ns.Coups);
    }

    [Fact]
    public void Resolve_BlowbackRaisesGeoTensionOnce_ConcealedFailureChangesNothing()
    {
        var s = WithCoup(World([TestData.Player("p1"), TestData.Player("p2"), TestData.Player("p3")], TestData.Country("XXX", 20)), "XXX", "p1", "p2")
            with { Tracks = new WorldTracks { GeoTension = 20 } };

        // A draw of 0.95 lands in blowback: both backers fall to reputation 60 while non-backer p3
        // keeps 70, and GeoTension rises 20 → 25 only once despite two backers.
        var blow = CoupEngine.Resolve(s, Cfg, new Draws(0.9, 0.95), []);
        Assert.Equal((60, 60, 70), (blow.Players[0].Reputation, blow.Players[1].Reputation, blow.Players[2].Reputation));
        Assert.Equal((25f, 10f), (blow.Tracks.GeoTension, blow.Tracks.CivilianCost));

        var events = new List<GameEvent>();
        // A draw of 0.3 is a concealed failure: players and tracks equal the input and no event is
        // raised, yet the proposal is still cleared.
        var hidden = CoupEngine.Resolve(s, Cfg, new Draws(0.9, 0.3), events);
        Assert.Equal(s.Players, hidden.Players);
        Assert.Equal(s.Tracks, hidden.Tracks);
        Assert.Empty(events);
        Assert.Empty(hidden.Coups);
    }

    // ── LanchesterEngine ──

    [Fact]
    public void Apply_WarringNeighboursLoseStock_ExemptCategoriesKept()
    {
        // All 13 of AAA's SmallArms are traced to seller s1, and it also holds 5 AirDefense.
        var a = Armed(TestData.Country("AAA", 50), (WeaponCategory.SmallArms, 13), (WeaponCategory.AirDefense, 5))
            with { WeaponSupplyBySeller = new() { ["SmallArms"] = new() { ["s1"] = 13 } } };
        var b = Armed(TestData.Country("BBB", 50), (WeaponCategory.SmallArms, 27));
        var adj = new Dictionary<string, string[]> { ["AAA"] = ["BBB"], ["BBB"] = ["AAA"] };

        var r = LanchesterEngine.Apply([a, b], new WorldTracks { GeoTension = 10 }, adj, Cfg);

        var na = r.Countries.Single(c => c.Iso == "AAA");
        // AAA's SmallArms go 13 → 10, and s1's ledger falls with it to 10, while the AirDefense
        // stock stays at 5.
        Assert.Equal((10, 5, 10), (na.WeaponSupply["SmallArms"], na.WeaponSupply["AirDefense"], na.WeaponSupplyBySeller["SmallArms"]["s1"]));
        // BBB loses 2 of its 27.
        Assert.Equal(25, r.Countries.Single(c => c.Iso == "BBB").WeaponSupply["SmallArms"]);
        Assert.Equal(1, r.ActivePairs);
        // The one warring pair adds 1 to GeoTension and 2000 estimated casualties.
        Assert.Equal((11f, 2000f), (r.Tracks.GeoTension, r.Tracks.EstimatedCasualties));
        // The record passed in still holds 13, so Apply returns new country records instead of
        // editing its inputs.
        Assert.Equal(13, a.WeaponSupply["SmallArms"]);
    }

    [Fact]
    public void Apply_FightsSeededEnemiesWithoutABorder()
    {
        var rus = Armed(TestData.Country("RUS", 50), (WeaponCategory.SmallArms, 10));
        var ukr = Armed(TestData.Country("UKR", 50), (WeaponCategory.SmallArms, 10));
        // The adjacency map is empty, yet RUS and UKR still count as a fighting pair.
        Assert.Equal(1, LanchesterEngine.Apply([rus, ukr], new WorldTracks(), new(), Cfg).ActivePairs);
    }

    [Fact]
    public void Apply_DisabledConfigLeavesWorldUntouched()
    {
        var list = new List<CountryState> { Armed(TestData.Country("RUS", 50), (WeaponCategory.SmallArms, 10)), Armed(TestData.Country("UKR", 50), (WeaponCategory.SmallArms, 10)) };
        var tracks = new WorldTracks { GeoTension = 10 };
        // With LanchesterEnabled false, even real adjacency produces nothing: the same list and
        // tracks instances come back with no pairs.
        var r = LanchesterEngine.Apply(list, tracks, SeedService.Adjacency, Cfg with { LanchesterEnabled = false });
        Assert.Same(list, r.Countries);
        Assert.Same(tracks, r.Tracks);
        Assert.Equal(0, r.ActivePairs);
    }

    // ── CeasefireEngine ──

    private static CeasefireAgreement Cf(string id, string a, string t, string status = "proposed", int round = 1, params string[] votes) =>
        new() { Id = id, AggressorIso = a, TargetIso = t, Status = status, ProposedRound = round, Votes = votes.ToList() };

    [Fact]
    public void GenerateProposals_SkipsCalmBothAtWarCoveredAndUnknownPairs()
    {
        // Ten countries in tension pairs. The active old agreement covers ARM, and stale is a
        // proposal between countries absent from this world.
        var s = World([],
            TestData.Country("RUS", 50), TestData.Country("UKR", 30),
            TestData.Country("ISR", 85), TestData.Country("PSE", 85),
            TestData.Country("SAU", 10), TestData.Country("YEM", 30),
            TestData.Country("AZE", 50), TestData.Country("ARM", 45),
            TestData.Country("AAA", 70), TestData.Country("BBB", 65))
            with { Ceasefires = [Cf("old", "GEO", "ARM", "active"), Cf("stale", "TUR", "SYR")] };

        // The pair is passed as (UKR, RUS), but the resulting id reads cf-RUS-UKR-1.
        var ns = CeasefireEngine.GenerateProposals(s, [("AAA", "BBB"), ("UKR", "RUS")]);

        // old is kept and stale is dropped; only AAA–BBB and RUS–UKR are proposed, while ISR/PSE,
        // SAU/YEM and AZE/ARM get none.
        Assert.Equal(["old", "cf-AAA-BBB-1", "cf-RUS-UKR-1"], ns.Ceasefires.Select(c => c.Id));
        Assert.All(ns.Ceasefires.Skip(1), c => Assert.Equal("proposed", c.Status));
    }

    [Fact]
    public void AddVote_FirstVoteActivatesAndCharges_RepeatIsFree_NewVoteExtends()
    {
        // p1 has 300 capital and 2 peace credits; p2 has 100 capital and 1 credit.
        var s = World([TestData.Player("p1", 300) with { PeaceCredits = 2 }, TestData.Player("p2", 100) with { PeaceCredits = 1 }],
                TestData.Country("RUS", 30), TestData.Country("UKR", 40))
            with { Ceasefires = [Cf("cf1", "RUS", "UKR")] };

        // Extra draw 0; start tension 35 is under 40, so 3 + 0 + 1 rounds.
        var (active, became) = CeasefireEngine.AddVote(s, "cf1", "p1", Cfg, new Draws(0.0));
        Assert.True(became);
        var cf = active.Ceasefires.Single();
        Assert.Equal(("active", 4, 4), (cf.Status, cf.RoundsRemaining, cf.TotalRoundsGranted));
        var p1 = active.Players[0];
        // The activating vote costs 15 capital and one peace credit, and counts as one vote cast.
        Assert.Equal((285, 1, 1), (p1.Capital, p1.PeaceCredits, p1.CeasefireVotesCast));

        var (repeat, becameAgain) = CeasefireEngine.AddVote(active, "cf1", "p1", Cfg, new Draws(0.0));
        Assert.False(becameAgain);
        // A repeat vote by the same player charges nothing: the players list is the same instance,
        // and the vote is not added twice.
        Assert.Same(active.Players, repeat.Players);
        Assert.Single(repeat.Ceasefires.Single().Votes);

        var (extended, _) = CeasefireEngine.AddVote(active, "cf1", "p2", Cfg, new Draws(0.0));
        var ext = extended.Ceasefires.Single();
        // A new voter extends the ceasefire 4 → 6 rounds, counting one extension, and costs p2 10
        // capital and its only credit.
        Assert.Equal((6, 6, 1), (ext.RoundsRemaining, ext.TotalRoundsGranted, ext.ExtensionsUsed));
        Assert.Equal((90, 0), (extended.Players[1].Capital, extended.Players[1].PeaceCredits));
    }

    [Fact]
    public void AddVote_RefusesOverRoundCapWithoutCreditsOrCapital()
    {
        // Each player lacks one thing: capped will use up its vote, nocredit sets no PeaceCredits,
        // and poor holds 5 capital.
        var s = World([
                TestData.Player("capped", 300) with { PeaceCredits = 5 },
                TestData.Player("nocredit", 300),
                TestData.Player("poor", 5) with { PeaceCredits = 5 }])
            with { Round = 3, Ceasefires = [Cf("a", "RUS", "UKR", "active", 1) with { RoundsRemaining = 2, TotalRoundsGranted = 2 }, Cf("b", "ISR", "PSE")] };
        // Class 0 has one vote a round; extending a ceasefire proposed in round 1 spends it.
        (s, _) = CeasefireEngine.AddVote(s, "a", "capped", Cfg, new Draws(0.0));
        // Rounds remaining going 2 → 4 shows the extension was applied.
        Assert.Equal(4, s.Ceasefires[0].RoundsRemaining);

        foreach (var id in new[] { "capped", "nocredit", "poor" })
        {
            // Each is refused for its own reason, gets the same state back, and reports no
            // activation.
            var (ns, became) = CeasefireEngine.AddVote(s, "b", id, Cfg, new Draws(0.0));
            Assert.False(became);
            Assert.Same(s, ns);
        }
    }

    [Fact]
    public void Tick_CountsDownRelievesTension_ThenExpiresAndCreditsVoters()
    {
        // Only p1 voted for the ceasefire, which has two rounds left.
        var s = World([TestData.Player("p1"), TestData.Player("p2")], TestData.Country("RUS", 50), TestData.Country("UKR", 30))
            with
            {
                Ceasefires = [Cf("cf1", "RUS", "UKR", "active", 1, "p1") with { RoundsRemaining = 2 }],
                Tracks = new WorldTracks { Instability = 20, GeoTension = 20 },
            };
        var events = new List<GameEvent>();
        var changes = new List<CountryChange>();

        // The first tick lowers rounds 2 → 1 and drops both sides' tension by 5 (RUS 50 → 45, UKR
        // 30 → 25), moving UKR to UnstablePeace with one change logged per country.
        var t1 = CeasefireEngine.Tick(s, Cfg, events, changes);
        Assert.Equal(1, t1.Ceasefires.Single().RoundsRemaining);
        Assert.Equal((45, 25), (t1.Countries[0].Tension, t1.Countries[1].Tension));
        Assert.Equal(CountryStage.UnstablePeace, t1.Countries[1].Stage);
        Assert.Equal(2, changes.Count);
        Near(18, t1.Tracks.Instability); // decay −1 × scale 2 at a two-player table
        Assert.Empty(events);

        // The second tick reaches zero, removes the agreement and credits only its voters.
        var t2 = CeasefireEngine.Tick(t1, Cfg, events, changes);
        Assert.Empty(t2.Ceasefires);
        Assert.Equal((5f, 1), (t2.Players[0].PeaceContribution, t2.Players[0].CeasefiresCompleted)); // 10 × 1 of 2 voters
        Assert.Equal(0f, t2.Players[1].PeaceContribution);
        Assert.Equal("ceasefire_held", Assert.Single(events).Type);
    }

    [Fact]
    public void TryBreak_FinesBreakerRaisesBothSidesAndRemovesCeasefire()
    {
        // p1 has exactly 60 capital, which the fine then takes in full.
        var s = World([TestData.Player("p1", 60)], TestData.Country("RUS", 50), TestData.Country("UKR", 30))
            with { Ceasefires = [Cf("cf1", "RUS", "UKR", "active")] };

        var (ns, evt) = CeasefireEngine.TryBreak(s, "p1", "UKR", Cfg);

        var p = ns.Players.Single();
        // The fine takes all 60 capital, reputation falls to 55, two sanctioned rounds are set and
        // one break is counted.
        Assert.Equal((0, 60, 55, 2, 1), (p.Capital, p.FinesPaidM, p.Reputation, p.SanctionsRoundsRemaining, p.CeasefiresBroken));
        // Both sides gain 15 tension: RUS 50 → 65 enters Crisis, and UKR goes 30 → 45.
        Assert.Equal((65, CountryStage.Crisis), (ns.Countries[0].Tension, ns.Countries[0].Stage));
        Assert.Equal(45, ns.Countries[1].Tension);
        Assert.Equal(5f, ns.Tracks.CivilianCost);
        Assert.Empty(ns.Ceasefires);
        Assert.Equal(("ceasefire_broken", "UKR"), (evt!.Type, evt.Iso));

        // With the ceasefire gone, a second break finds nothing to break: it returns no event and
        // the same state.
        var (same, none) = CeasefireEngine.TryBreak(ns, "p1", "UKR", Cfg);
        Assert.Null(none);
        Assert.Same(ns, same);
    }

    // ── WeaponUseEngine ──

    [Fact]
    public void Roll_AggressorStrikesHighestTensionTargetNeighbour_WhenDrawUnderChance()
    {
        var countries = new List<CountryState>
        {
            Armed(TestData.Country("AAA", 50, aggressive: true), (WeaponCategory.SmallArms, 10)),
            TestData.Country("BBB", 30, target: true),
            TestData.Country("CCC", 60, target: true),
            TestData.Country("DDD", 90),
        };
        // ZZZ has no CountryState here, and DDD at tension 90 carries no target flag.
        var adj = new Dictionary<string, string[]> { ["AAA"] = ["BBB", "CCC", "DDD", "ZZZ"] };

        // On draw 0.0 the strike goes to CCC, the target neighbour with higher tension (60 against
        // BBB's 30), and uses 5 of the 10 SmallArms.
        var strikes = WeaponUseEngine.Roll(countries, new WorldTracks(), adj, [], Cfg, new Draws(0.0));
        Assert.Equal(new WeaponUseEngine.PendingStrike("AAA", "CCC", WeaponCategory.SmallArms, 5, 1f), Assert.Single(strikes));

        // A draw of 0.95 is above the strike chance, so no strike is made.
        Assert.Empty(WeaponUseEngine.Roll(countries, new WorldTracks(), adj, [], Cfg, new Draws(0.95)));
    }

    [Fact]
    public void Roll_ReachesSeededConflictTargetWithoutABorder()
    {
        var countries = new List<CountryState>
        {
            Armed(TestData.Country("RUS", 50, aggressive: true), (WeaponCategory.CruiseMissiles, 4)),
            TestData.Country("UKR", 80, target: true),
        };
        // No adjacency is given, so the seeded RUS–UKR conflict supplies the target, and 4
        // CruiseMissiles yield a quantity of 2.
        var strike = Assert.Single(WeaponUseEngine.Roll(countries, new WorldTracks(), new(), [], Cfg, new Draws(0.0)));
        Assert.Equal(("RUS", "UKR", WeaponCategory.CruiseMissiles, 2), (strike.AttackerIso, strike.TargetIso, strike.Weapon, strike.QtyUsed));
    }

    [Fact]
    public void Roll_NoStrikeWithoutUsableStockOrEligibility()
    {
        // AAA holds only AirDefense and IcbmComponents, neither of which yields a strike; BBB has
        // SmallArms but no aggressive flag.
        var countries = new List<CountryState>
        {
            Armed(TestData.Country("AAA", 85, aggressive: true), (WeaponCategory.AirDefense, 3), (WeaponCategory.IcbmComponents, 2)),
            Armed(TestData.Country("BBB", 10), (WeaponCategory.SmallArms, 10)),
            TestData.Country("CCC", 60, target: true),
        };
        var adj = new Dictionary<string, string[]> { ["AAA"] = ["CCC"], ["BBB"] = ["CCC"] };
        Assert.Empty(WeaponUseEngine.Roll(countries, new WorldTracks(), adj, [], Cfg, new Draws(0.0)));
    }

    [Fact]
    public void Resolve_ConsumesStockInterceptsAndAttributesDeathsBySellerShare()
    {
        // Sellers s1 and s2 supplied 6 and 4 of AAA's SmallArms, and CCC's 2 AirDefense came from
        // s3.
        var a = Armed(TestData.Country("AAA", 50, aggressive: true), (WeaponCategory.SmallArms, 10))
            with { WeaponSupplyBySeller = new() { ["SmallArms"] = new() { ["s1"] = 6, ["s2"] = 4 } } };
        var c = Armed(TestData.Country("CCC", 60, target: true), (WeaponCategory.AirDefense, 2))
            with { WeaponSupplyBySeller = new() { ["AirDefense"] = new() { ["s3"] = 2 } } };
        var strike = new WeaponUseEngine.PendingStrike("AAA", "CCC", WeaponCategory.SmallArms, 5, 1f);

        // CivilianCost 10 comes from an earlier exposure, not from casualties.
        var r = WeaponUseEngine.Resolve([strike], [a, c], new WorldTracks { CivilianCost = 10 }, Cfg, new Draws(0.0));

        // 20 per unit × 5 × density 0.8 = 80; 2 of 5 intercepted at Pk 0.6 leaves 0.76 of it.
        var na = r.Countries.Single(x => x.Iso == "AAA");
        Assert.Equal(5, na.WeaponSupply["SmallArms"]);
        // Spending 5 of 10 halves each seller's share: s1 6 → 3, s2 4 → 2.
        Assert.Equal((3, 2), (na.WeaponSupplyBySeller["SmallArms"]["s1"], na.WeaponSupplyBySeller["SmallArms"]["s2"]));
        // Both interceptors are used up, in the stock and in s3's ledger alike.
        Assert.Equal(0, r.Countries.Single(x => x.Iso == "CCC").WeaponSupply["AirDefense"]);
        Assert.Equal(0, r.Countries.Single(x => x.Iso == "CCC").WeaponSupplyBySeller["AirDefense"]["s3"]);
        // The 60.8 deaths are split by supply share: 60% to s1 (36.48) and 40% to s2 (24.32).
        Near(36.48, r.DeathsByPlayer["s1"]);
        Near(24.32, r.DeathsByPlayer["s2"]);
        Near(0.6, r.DoomByPlayer["s1"]);
        Near(60.8, r.Tracks.EstimatedCasualties);
        Near(10 + 60.8 / 500_000 * 100, r.Tracks.CivilianCost);
        Near(0.5, r.Tracks.GeoTension);
        var e = Assert.Single(r.Events);
        // City is null because no catalog was passed to Resolve.
        Assert.Equal(("CCC", "AAA", "SmallArms", (string?)null), (e.Iso, e.AttackerIso, e.Weapon, e.City));
        Assert.Contains("intercepts 2", e.Description);

        // War casualties already on the tracks bring CivilianCost up to their share of the target.
        var war = WeaponUseEngine.Resolve([strike], [a, c], new WorldTracks { EstimatedCasualties = 400_000 }, Cfg, new Draws(0.0));
        Near((400_000 + 60.8) / 500_000 * 100, war.Tracks.CivilianCost);
    }

    [Fact]
    public void Resolve_NamesTheStruckCityFromTheCatalog()
    {
        // Loads the real city catalog; the test expects the first UKR entry to be the city struck.
        var cities = CityPopCatalog.Load();
        var rus = Armed(TestData.Country("RUS", 50, aggressive: true), (WeaponCategory.SmallArms, 10));
        var ukr = TestData.Country("UKR", 80, target: true);
        var strike = new WeaponUseEngine.PendingStrike("RUS", "UKR", WeaponCategory.SmallArms, 5, 1f);

        var r = WeaponUseEngine.Resolve([strike], [rus, ukr], new WorldTracks(), Cfg, new Draws(0.0), cities);

        var first = cities["UKR"][0];
        var e = Assert.Single(r.Events);
        Assert.Equal(first.Name, e.City);
        Assert.Contains(first.Name.ToUpperInvariant() + ", UKRLAND", e.Description);
        // Deaths follow E5 × (1 − 0.998^5), with each of the five units compounding the loss,
        // within a tolerance of 1.0.
        Near(first.E5 * (1 - Math.Pow(0.998, 5)), e.Deaths, 1.0);
    }
}
