using ArmsFair.Server.Services;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Simulation;

/// <summary>
/// Coup launches (proposals) with voting, resolver outcomes, and penalties for exposed failures.
/// </summary>
public static class CoupEngine
{
    // ── Config accessors (cfg-driven; zero-config falls back to the old hardcoded values) ─

    private static int VoteMinCost(BalanceConfig cfg) =>
        cfg.CoupVoteMinCost > 0 ? cfg.CoupVoteMinCost : 50;

    /// <summary>
    /// Any value of zero or below, not just an unset one, falls back to the default percentage; a
    /// configured zero cannot switch the wealth-scaled part off.
    /// </summary>
    private static float VoteCostPct(BalanceConfig cfg) =>
        cfg.CoupVoteCostPctOfCapital > 0 ? cfg.CoupVoteCostPctOfCapital : 0.05f;

    /// <summary>
    /// With the 0.05 default the multiplier is 1 + 0.05 × round, so round 10 costs 1.5× round 0.
    /// </summary>
    private static float RoundGrowth(BalanceConfig cfg) =>
        cfg.CoupVoteCostRoundGrowth > 0 ? cfg.CoupVoteCostRoundGrowth : 0.05f;

    /// <summary>
    /// With the 1.0 default the doom multiplier runs from 1× at peace to 2× at midnight.
    /// </summary>
    private static float DoomGrowth(BalanceConfig cfg) =>
        cfg.CoupVoteCostDoomGrowth > 0 ? cfg.CoupVoteCostDoomGrowth : 1.0f;

    /// <summary>
    /// Zero or negative config falls back to 30, so a coup success always moves tension.
    /// </summary>
    public static int SuccessTensionJump(BalanceConfig cfg) =>
        cfg.CoupSuccessTensionJump > 0 ? cfg.CoupSuccessTensionJump : 30;

    public static int PartialTensionJump(BalanceConfig cfg) =>
        cfg.CoupPartialTensionJump > 0 ? cfg.CoupPartialTensionJump : 12;

    // ── Per-vote success probability ──────────────────────────────────────────

    /// <summary>
    /// Linear-from-zero ramp: 1 vote = 20% (1/5 active players), 5 votes = 100% (5/5).
    /// Pure function: same inputs → same output. No randomness.
    /// </summary>
    public static float SuccessChance(int votes, int activePlayers) =>
        Math.Clamp((float)votes / Math.Max(1, activePlayers), 0f, 1f);

    /// <summary>
    /// Count how many coup proposals the given player has voted for in the current round.
    /// (Each player is at most one vote per coup, so this is just the number of
    /// proposals in <c>state.Coups</c> that include <paramref name="playerId"/> in their
    /// <c>Votes</c> list.)
    /// </summary>
    public static int VotesUsedThisRound(GameState state, string playerId) =>
        state.Coups.Count(c => c.ProposedRound == state.Round && c.Votes.Contains(playerId));

    /// <summary>
    /// Capital cost for one backing. Scales with the player's wealth, creeps up round over round, and rises
    /// as the seconds-to-midnight gauge (0 = peace, 100 = midnight) drops.
    /// </summary>
    public static int VoteCost(GameState state, PlayerProfile voter, BalanceConfig cfg)
    {
        // Example: a gauge of 40 gives doom 0.6; a gauge of 100 gives 0.
        var doom = (100f - EndgameMetrics.SecondsToMidnight(state.Tracks)) / 100f; // 0 at peace, 1 at midnight
        // Example with defaults: capital 2000, round 4, doom 0.5 gives 2000 × 0.05 × 1.2 × 1.5 =
        // 180.
        float raw = voter.Capital * VoteCostPct(cfg) * (1f + state.Round * RoundGrowth(cfg)) * (1f + doom * DoomGrowth(cfg));
        // The floor keeps poor players from backing coups almost for free; capital 0 still pays
        // the minimum.
        return Math.Max(VoteMinCost(cfg), (int)MathF.Round(raw));
    }

    /// <summary>
    /// Roll the syndicate's weapon tithe (kind + quantity). Level-1 tier, normal weighting. Consumes
    /// <paramref name="rng"/>; callers invoke this exactly once per proposal so the RNG stream stays
    /// deterministic. Two calls with the same rng state produce the same result.
    /// </summary>
    public static (WeaponCategory Category, int Quantity) RollTithe(Random rng, BalanceConfig cfg)
    {
        // Tier uses the hardcoded Balance.WeaponTierWeightsNormal; the quantity range uses a tier divisor of 1.
        int tier = TensionModelHelpers.PickTier(
            Balance.WeaponTierWeightsNormal, rng);
        // Kind and quantity draw from the same rng after the tier pick, so the order of these
        // calls fixes the stream.
        var cat = TensionModelHelpers.PickWeaponForTier(tier, rng);
        // The upper bound is made inclusive here because Random.Next excludes its maximum;
        // Math.Max guards a range where hi is below lo.
        var (lo, hi) = TensionModelHelpers.TierQtyRange(tier, 1);
        // The result is never below 1, even if the tier range starts at zero.
        int qty = Math.Max(1, rng.Next(lo, Math.Max(lo, hi) + 1));
        return (cat, qty);
    }

    // ── Vote entry point ──────────────────────────────────────────────────────

    /// <summary>
    /// Public entry point for adding a vote / launching a coup proposal.
    /// Creates a new <see cref="CoupProposal"/> if one doesn't exist for the target,
    /// otherwise appends the voter. Enforces a per-vote capital cost (round-scaled) and the
    /// player's current <c>Inventory[tithe category] >= tithe quantity</c>.
    ///
    /// Returns the same <paramref name="state"/> unchanged plus a human-readable
    /// error message when validation fails (insufficient tithe, not enough capital,
    /// duplicate vote, or unknown player).
    /// </summary>
    public static (GameState, string?) AddVote(GameState state, string targetIso, string playerId, BalanceConfig cfg, Random rng)
    {
        // Every failure path returns the incoming state untouched, so callers can pass the result
        // on without checking which branch ran.
        var player = state.Players.FirstOrDefault(p => p.Id == playerId);
        if (player is null) return (state, "Player not in game.");

        // Only a proposal still in "proposed" status counts, so a resolved or other-status coup on
        // the same target lets a new proposal start.
        var coup = state.Coups.FirstOrDefault(c => c.TargetIso == targetIso && c.Status == "proposed");
        if (coup is not null && coup.Votes.Contains(playerId))
            return (state, "You already backed this coup.");

        // New proposal: roll the tithe (server-side, deterministic via rng).
        int cost;
        if (coup is null)
        {
            // The tithe is rolled before the capital and inventory checks, so even a rejected
            // founding vote consumes rng draws.
            var (cat, qty) = RollTithe(rng, cfg);
            cost = VoteCost(state, player, cfg); // identical for the founding vote and every follower
            if (player.Capital < cost)
                return (state, $"Backing this coup costs ${cost}M. Not enough capital.");

            // Inventory keys are the enum names; a missing key counts as zero held.
            int tithe = player.Inventory.GetValueOrDefault(cat.ToString(), 0);
            if (tithe < qty)
                return (state, $"The syndicate demands {qty}x {cat} as a tithe. You have {tithe}.");

            // A copied dictionary keeps the previous state's player inventory unchanged.
            var newInventory = new Dictionary<string, int>(player.Inventory);
            newInventory[cat.ToString()] = tithe - qty;

            // Only the voter's record is replaced; all other players keep their instances.
            var players = state.Players.Select(p => p.Id != playerId ? p : p with
            {
                Capital = p.Capital - cost,
                Inventory = newInventory,
                CoupsBacked = p.CoupsBacked + 1
            }).ToList();

            // The id holds target and round, so it is unique per round only while one proposed
            // coup per target exists.
            var coups = state.Coups.Append(new CoupProposal
            {
                Id = $"coup-{targetIso}-{state.Round}",
                TargetIso = targetIso,
                ProposedRound = state.Round,
                Votes = [playerId],
                TitheCategory = cat,
                TitheQuantity = qty
            }).ToList();

            // Capital and tithe are taken as the vote is cast, not at resolution, and nothing here
            // refunds them on failure.
            return (state with { Players = players, Coups = coups }, null);
        }
        else
        {
            // Append vote. The proposal's tithe stays the same (first voter sets it).
            var cat = coup.TitheCategory;
            // Followers pay the tithe the founder rolled; no new roll happens, so joining uses no
            // rng.
            var qty = coup.TitheQuantity;
            // Cost is computed from this voter's own capital, so two backers of the same coup can
            // pay different amounts.
            cost = VoteCost(state, player, cfg); // the same price for every voter, founder included

            if (player.Capital < cost)
                return (state, $"Backing this coup costs ${cost}M. Not enough capital.");

            int tithe = player.Inventory.GetValueOrDefault(cat.ToString(), 0);
            if (tithe < qty)
                return (state, $"The syndicate demands {qty}x {cat} as a tithe. You have {tithe}.");

            var newInventory = new Dictionary<string, int>(player.Inventory);
            newInventory[cat.ToString()] = tithe - qty;

            var players = state.Players.Select(p => p.Id != playerId ? p : p with
            {
                Capital = p.Capital - cost,
                Inventory = newInventory,
                CoupsBacked = p.CoupsBacked + 1
            }).ToList();

            // Matching by Id replaces only this proposal; the vote list is rebuilt, not mutated.
            var coups = state.Coups.Select(c => c.Id != coup.Id ? c :
                c with { Votes = [.. c.Votes, playerId] }).ToList();

            return (state with { Players = players, Coups = coups }, null);
        }
    }

    // ── Resolution ────────────────────────────────────────────────────────────

    /// <summary>
    /// Resolve every proposed coup per the per-vote success-chance ramp. Each coup:
    /// 1. Rolls one outcome via <see cref="RollVoted"/> with <see cref="SuccessChance"/>(votes, activePlayers).
    /// 2. On success / partial: the target's tension jumps; emit a coup_result event.
    /// 3. On exposed failure / blowback: each voter takes the covert exposure penalty
    ///    (blowback also raises global GeoTension); emit a coup_result event.
    /// 4. A concealed failure changes nothing.
    /// Afterwards all coup proposals are cleared (callers read the event list for UI).
    /// </summary>
    public static GameState Resolve(GameState state, BalanceConfig cfg, Random rng, List<GameEvent> events, List<CountryChange>? countryChanges = null)
    {
        // Returning early also skips clearing proposals, which is harmless because the list is
        // already empty.
        if (state.Coups.Count == 0) return state;

        // Active player count for the success-chance denominator. Computed once
        // per round; stable across the per-coup resolution loop below.
        int activePlayers = state.Players.Count(p => p.Status == "active");

        // ToList snapshots the proposals, since state is reassigned inside the loop.
        foreach (var coup in state.Coups.Where(c => c.Status == "proposed").ToList())
        {
            // With zero active players the denominator becomes 1, so any vote gives full success.
            float chance = SuccessChance(coup.Votes.Count, activePlayers);
            // Each proposal draws from the shared rng in list order, so reordering proposals
            // changes outcomes.
            var outcome = RollVoted(chance, rng, cfg);

            switch (outcome)
            {
                case CoupOutcome.Success:
                case CoupOutcome.Partial:
                {
                    bool full = outcome == CoupOutcome.Success;
                    // Countries are rebuilt from the latest state, so two coups on the same target
                    // in one round stack their jumps.
                    var countries = state.Countries.Select(c =>
                    {
                        if (c.Iso != coup.TargetIso) return c;
                        // Example: tension 50 with the default 30 jump gives 80; partial with 12
                        // gives 62.
                        int jump = c.Tension + (full ? SuccessTensionJump(cfg) : PartialTensionJump(cfg));
                        // A full success is also lifted to at least TensionOpenMax; both results
                        // are clamped to 0..100.
                        int newTension = Math.Clamp(full ? Math.Max(jump, cfg.TensionOpenMax) : jump, 0, 100);
                        var newStage = Balance.TensionToStage(newTension, cfg);
                        // Stages are recorded as ints before and after, even when the stage does
                        // not change.
                        countryChanges?.Add(new CountryChange(c.Iso, (int)c.Stage, (int)newStage, newTension));
                        return c with
                        {
                            Tension = newTension,
                            Stage = newStage,
                            CapacityTier = TensionModelHelpers.ComputeCapacityTier(c.Iso, newStage, newTension, cfg)
                        };
                    }).ToList();
                    state = state with { Countries = countries };
                    events.Add(new GameEvent(
                        Type: "coup_result",
                        Message: (full
                            ? $"COUP: the government of {Name(state, coup.TargetIso)} falls to a foreign-backed coup. The country plunges into crisis"
                            : $"COUP ATTEMPT: an uprising rocks {Name(state, coup.TargetIso)} but the government holds. Tensions rise"),
                        Iso: coup.TargetIso));
                    break;
                }

                case CoupOutcome.FailExposed:
                case CoupOutcome.Blowback:
                {
                    // Each backer eats the shared covert-exposure penalty (rep hit +
                    // sanctions cycle + civilian-cost bump), surfaced as a public event.
                    foreach (var voterId in coup.Votes)
                    {
                        // A backer who left the player list is skipped without a penalty.
                        var exposedPlayer = state.Players.FirstOrDefault(p => p.Id == voterId);
                        if (exposedPlayer is null) continue;
                        var (updated, exposedTracks, exposedEvt) =
                            CovertExposure.ApplyExposurePenalty(exposedPlayer, state.Tracks, cfg, "coup financing");
                        state = state with
                        {
                            Players = state.Players.Select(p => p.Id == voterId ? updated : p).ToList(),
                            Tracks = exposedTracks
                        };
                        events.Add(exposedEvt);
                    }

                    // Blowback: the global GeoTension track also rises (once, not per voter).
                    if (outcome == CoupOutcome.Blowback)
                    {
                        // Applied once after all voter penalties, however many backers there were.
                        state = state with
                        {
                            Tracks = (state.Tracks with { GeoTension = state.Tracks.GeoTension + cfg.CoupBlowbackGeoTension })
                                .Clamp()
                        };
                    }

                    events.Add(new GameEvent(
                        Type: "coup_result",
                        Message: $"COUP EXPOSED: a foreign plot against {Name(state, coup.TargetIso)} is uncovered and its backers named",
                        Iso: coup.TargetIso));
                    break;
                }
            }
        }

        // Clear all coup proposals after resolution. The events list is the authoritative record.
        return state with { Coups = new List<CoupProposal>() };
    }

    /// <summary>
    /// Falls back to the ISO code when the country is not in the list.
    /// </summary>
    private static string Name(GameState state, string iso) =>
        state.Countries.FirstOrDefault(c => c.Iso == iso)?.Name ?? iso;

    // ── Outcome roller (per-proposal) ──────────────────────────────────────────

    /// <summary>
    /// One <see cref="CoupOutcome"/> for a single proposal, given the per-vote
    /// success chance. Single RNG draw: <c>rng.NextDouble()</c>. Decision-tree:
    /// 1. Single draw &lt; successChance → <see cref="CoupOutcome.Success"/>.
    /// 2. Else split the remainder across (Partial, FailConcealed, FailExposed,
    ///    Blowback) using cfg percentages. Single extra draw for the bucket selection.
    /// </summary>
    public static CoupOutcome RollVoted(float successChance, Random rng, BalanceConfig cfg)
    {
        // This shortcut draws nothing from rng, so a certain success leaves the stream unchanged.
        if (successChance >= 1f) return CoupOutcome.Success;
        if (rng.NextDouble() < successChance) return CoupOutcome.Success;

        // Once success has failed, these weights are relative; they need not sum to 1.
        float failPartial  = cfg.CoupPartialChance;
        float failConc     = cfg.CoupFailConcealedChance;
        float failExposed  = cfg.CoupFailExposedChance;
        float blowback     = cfg.CoupBlowbackChance;
        // Example: weights 0.2, 0.4, 0.3, 0.1 give totalFail 1.0, and a draw of 0.65 lands in
        // FailExposed.
        float totalFail    = failPartial + failConc + failExposed + blowback;
        // Zero or negative total weights mean no second draw is taken.
        if (totalFail <= 0)
            return CoupOutcome.FailConcealed;       // hard cap: unrecognized config → safe failure

        double t = rng.NextDouble() * totalFail;
        if (t < failPartial)          return CoupOutcome.Partial;
        if (t < failPartial + failConc) return CoupOutcome.FailConcealed;
        if (t < failPartial + failConc + failExposed) return CoupOutcome.FailExposed;
        return CoupOutcome.Blowback;
    }

    /// <summary>Flat outcome roll over the cfg chances, independent of votes.</summary>
    public static CoupOutcome Roll(Random rng, BalanceConfig cfg)
    {
        // The config chances are cumulative thresholds; whatever lies past 1 − blowback chance
        // becomes Blowback.
        double r = rng.NextDouble();
        double success = cfg.CoupSuccessChance;
        double partial = success + cfg.CoupPartialChance;
        double concealed = partial + cfg.CoupFailConcealedChance;
        // This bound is measured from 1, not added on, so any gap between concealed and this value
        // falls to FailExposed.
        double failExposed = 1.0 - cfg.CoupBlowbackChance;

        if (r < success) return CoupOutcome.Success;
        if (r < partial) return CoupOutcome.Partial;
        if (r < concealed) return CoupOutcome.FailConcealed;
        if (r < failExposed) return CoupOutcome.FailExposed;
        return CoupOutcome.Blowback;
    }

    /// <summary>
    /// Uses default config, not the running game's settings.
    /// </summary>
    public static CoupOutcome Roll(Random rng)
        => Roll(rng, BalanceConfig.FromDefaults());

    /// <summary>Reputation loss on a coup failure. Success / partial / concealed → 0 (no exposure, no penalty).</summary>
    public static int RepLoss(CoupOutcome outcome, BalanceConfig cfg) => outcome switch
    {
        CoupOutcome.FailExposed => cfg.CoupFailExposedRepHit,
        CoupOutcome.Blowback    => cfg.CoupBlowbackRepHit,
        _                       => 0
    };

    /// <summary>
    /// Uses default config, not the running game's settings.
    /// </summary>
    public static int RepLoss(CoupOutcome outcome)
        => RepLoss(outcome, BalanceConfig.FromDefaults());
}
