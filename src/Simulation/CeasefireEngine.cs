using ArmsFair.Server.Services;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using Messages = ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Simulation;

public static class CeasefireEngine
{
    // -- Statuses ----------------------------------------------------------------
    public const string StatusProposed = "proposed";
    public const string StatusActive   = "active";

    // ── Queries ──────────────────────────────────────────────────────────────

    public static CeasefireAgreement? ActiveFor(GameState state, string iso)
        => iso is null ? null
                       : state.Ceasefires.FirstOrDefault(cf => cf.Status == StatusActive &&
                                                  (cf.AggressorIso == iso || cf.TargetIso == iso));

    /// <summary>
    /// The result covers both sides of every active ceasefire, and duplicates collapse.
    /// </summary>
    public static HashSet<string> ActiveIsos(GameState state)
        => state.Ceasefires
                .Where(cf => cf.Status == StatusActive)
                .SelectMany(cf => new[] { cf.AggressorIso, cf.TargetIso })
                .ToHashSet();

    // ── Generation ───────────────────────────────────────────────────────────

    /// <summary>
    /// Generate ceasefire proposals for directed conflict pairs where neither country is already
    /// covered by an active ceasefire. At least one party must be at Conflict stage or above, and
    /// pairs where both parties are at War are skipped. Only active ceasefires are carried over.
    /// </summary>
    /// <param name="warPairs">Additional attacker→target conflict edges; they are merged into the
    /// directed pair set, skipping pairs already present in either direction.</param>
    public static GameState GenerateProposals(GameState state, IEnumerable<(string From, string To)>? warPairs = null)
    {
        // ToDictionary throws if two countries share an Iso.
        var byIso = state.Countries.ToDictionary(c => c.Iso);
        var existing = state.Ceasefires.Where(cf => cf.Status == StatusActive).ToList();
        var candidates = new List<(CeasefireAgreement Cf, int CombinedTension)>();

        // Directed pairs: seeded conflicts first, then any additional war pairs.
        var pairs = new List<(string Aggressor, string Target)>();
        var seen = new HashSet<string>();
        void AddPair(string a, string t)
        {
            // A self-pair is ignored.
            if (a == t) return;
            // The key is order-independent, so A→B and B→A collapse to one entry. The direction
            // seen first wins, which puts the seeded conflicts ahead of the extra war pairs.
            var key = string.CompareOrdinal(a, t) < 0 ? $"{a}|{t}" : $"{t}|{a}";
            if (seen.Add(key)) pairs.Add((a, t));
        }
        foreach (var (from, to, _) in SeedService.DirectedConflicts)
            AddPair(from, to);
        if (warPairs != null)
            foreach (var (From, To) in warPairs)
                AddPair(From, To);

        foreach (var (aggressor, target) in pairs)
        {
            // Pairs that name an unknown country are skipped.
            if (!byIso.TryGetValue(aggressor, out var agg) || !byIso.TryGetValue(target, out var tgt)) continue;
            // At least one party must be in armed conflict.
            if (agg.Stage < CountryStage.Conflict && tgt.Stage < CountryStage.Conflict) continue;
            // Both at war: a ceasefire is meaningless — skip.
            if (agg.Stage == CountryStage.War && tgt.Stage == CountryStage.War) continue;
            // The country filter works only against ceasefires active before this call. A new
            // proposal does not block another proposal for the same country in the same round.
            if (existing.Any(cf => cf.Status == StatusActive &&
                    (cf.AggressorIso == aggressor || cf.TargetIso == aggressor ||
                     cf.AggressorIso == target   || cf.TargetIso == target))) continue;

            candidates.Add((new CeasefireAgreement
            {
                Id              = $"cf-{aggressor}-{target}-{state.Round}",
                AggressorIso    = aggressor,
                TargetIso       = target,
                Status          = StatusProposed,
                ProposedRound   = state.Round,
            }, agg.Tension + tgt.Tension));
        }

        // Highest combined tension first.
        existing.AddRange(candidates.OrderByDescending(c => c.CombinedTension).Select(c => c.Cf));
        // Proposals not taken up earlier are dropped here, because only active entries and the new
        // candidates survive.
        return state with { Ceasefires = existing };
    }

    // ── Derived war pairs ────────────────────────────────────────────────────

    /// <summary>
    /// Adjacent attacker→target edges under <paramref name="adjacency"/> where both countries are
    /// above Conflict stage and at least one has reached War. The higher-tension member
    /// attacks the lower; each unordered adjacent pair is yielded at most once.
    /// </summary>
    public static IEnumerable<(string From, string To)> DeriveAdjacentWarPairs(
        GameState state,
        IReadOnlyDictionary<string, string[]> adjacency)
    {
        var byIso = state.Countries.ToDictionary(c => c.Iso);
        foreach (var c in state.Countries)
        {
            // Only countries past the Conflict stage can start a pair.
            if (c.Stage <= CountryStage.Conflict) continue;
            if (!adjacency.TryGetValue(c.Iso, out var neighbors)) continue;
            foreach (var n in neighbors)
                if (string.CompareOrdinal(c.Iso, n) < 0
                    && byIso.TryGetValue(n, out var other)
                    && other.Stage > CountryStage.Conflict
                    && (c.Stage >= CountryStage.War || other.Stage >= CountryStage.War))
                    yield return c.Tension >= other.Tension ? (c.Iso, other.Iso) : (other.Iso, c.Iso);
        }
    }

    // ── Voting economy ───────────────────────────────────────────────────────

    /// <summary>New votes the player has cast this round, on proposals and active ceasefires alike.</summary>
    public static int VotesUsedThisRound(GameState state, string playerId)
        => state.Players.FirstOrDefault(p => p.Id == playerId) is { } p && p.LastCeasefireVoteRound == state.Round
            ? p.CeasefireVotesThisRound : 0;

    /// <summary>Flat per-round cap, or 3 when the balance property is unset.</summary>
    public static int VoteCap(BalanceConfig cfg)
        => cfg.CeasefireVotesPerRound > 0 ? cfg.CeasefireVotesPerRound : 3;

    /// <summary>
    /// Per-round ceasefire-vote cap by player license class (Balance.CeasefireVotesPerClass),
    /// with the class clamped to the table's range.
    /// </summary>
    public static int CeasefireVoteCap(int licenseClass)
        => Balance.CeasefireVotesPerClass[Math.Clamp(licenseClass, 0, Balance.CeasefireVotesPerClass.Length - 1)];

    public static int ExtensionRounds(BalanceConfig cfg)
        => cfg.CeasefireExtensionRounds > 0 ? cfg.CeasefireExtensionRounds : 2;
    public static int MaxExtensions(BalanceConfig cfg)
        => cfg.CeasefireMaxExtensions > 0 ? cfg.CeasefireMaxExtensions : 3;
    public static int MaxTotalRounds(BalanceConfig cfg)
        => cfg.CeasefireMaxTotalRounds > 0 ? cfg.CeasefireMaxTotalRounds : 10;
    public static int VoteCreditCost(BalanceConfig cfg)
        => cfg.CeasefireVoteCreditCost > 0 ? cfg.CeasefireVoteCreditCost : 1;

    /// <summary>
    /// Capital fee for casting a new vote: a share of the player's current capital, never below
    /// the configured floor (defaults: 5% and 10).
    /// </summary>
    public static int VoteCapitalFee(BalanceConfig cfg, int capital)
    {
        int floor = cfg.CeasefireVoteCapitalFloor > 0 ? cfg.CeasefireVoteCapitalFloor : 10;
        float pct = cfg.CeasefireVoteCapitalPctOfCapital > 0f ? cfg.CeasefireVoteCapitalPctOfCapital : 0.05f;
        // Example with the defaults: 300 capital gives 15, while 100 capital gives 5 and is lifted
        // to the floor of 10. The fee is rounded half to even.
        return Math.Max(floor, (int)Math.Round(capital * pct));
    }

    /// <summary>
    /// Add a vote. Returns (state, becameActive) where becameActive == true when the ceasefire
    /// transitions proposed → active.
    ///
    /// A new vote is limited by the per-round cap and costs PeaceCredits and a capital fee.
    /// A new vote on an active ceasefire extends it, within the extension and total-round limits.
    /// Repeat votes change nothing and cost nothing.
    /// </summary>
    public static (GameState State, bool BecameActive) AddVote(GameState state, string ceasefireId, string playerId, BalanceConfig cfg, Random rng)
    {
        var cf     = state.Ceasefires.FirstOrDefault(c => c.Id == ceasefireId &&
                         (c.Status == StatusProposed || c.Status == StatusActive));
        // Only proposed or active ceasefires can take votes. An unknown id leaves the state
        // unchanged.
        if (cf is null) return (state, false);
        var alreadyVoted = cf.Votes.Contains(playerId);

        var player = state.Players.FirstOrDefault(p => p.Id == playerId);
        // Capital fee is computed from the player's current capital (0 capital → floor).
        int capitalFee = VoteCapitalFee(cfg, player?.Capital ?? 0);
        if (!alreadyVoted)
        {
            // A player unknown to the state can still repeat an existing vote, but can never cast
            // a new one.
            if (player is null) return (state, false);
            // Per-round cap is per player, scaled by license class.
            if (VotesUsedThisRound(state, playerId) >= CeasefireVoteCap(player.LicenseClass)) return (state, false);
            if (player.PeaceCredits < VoteCreditCost(cfg)) return (state, false);
            if (player.Capital < capitalFee) return (state, false);
        }

        // A repeat vote reuses the existing list unchanged, so the vote count never grows twice
        // for the same player.
        var votes = alreadyVoted ? cf.Votes : cf.Votes.Concat(new[] { playerId }).ToList();

        // The first accepted vote on a proposed ceasefire activates it. No quorum beyond a single
        // voter is required.
        bool becameActive = cf.Status == StatusProposed && votes.Count >= 1;
        CeasefireAgreement updated;
        if (becameActive)
        {
            // Duration: base rounds plus a random extra, with a bonus for low-tension conflicts.
            var byIso = state.Countries.ToDictionary(c => c.Iso);
            // The start tension is the rounded average of both parties, and a missing country
            // counts as 0. MathF.Round rounds halves to even, so tensions 40 and 51 average 45.5
            // and give 46.
            int startTension = (int)MathF.Round((TensionOf(byIso, cf.AggressorIso) + TensionOf(byIso, cf.TargetIso)) / 2f);
            // rng.Next has an exclusive upper bound, hence the +1: the extra is 0 to
            // CeasefireRandExtraRounds inclusive. The same value goes into both RoundsRemaining
            // and TotalRoundsGranted, so extensions are measured from this first grant.
            var dur = cfg.CeasefireBaseRounds + rng.Next(0, cfg.CeasefireRandExtraRounds + 1)
                    + (startTension < cfg.CeasefireLowTensionThreshold ? cfg.CeasefireLowTensionBonusRounds : 0);
            updated = cf with { Votes = votes, Status = StatusActive, RoundsRemaining = dur, TotalRoundsGranted = dur };
        }
        else if (!alreadyVoted && cf.Status == StatusActive
                 && cf.ExtensionsUsed < MaxExtensions(cfg)
                 && cf.TotalRoundsGranted < MaxTotalRounds(cfg))
        {
            // A new vote on an ACTIVE ceasefire adds rounds, capped by both a per-ceasefire
            // extension count and a total-rounds ceiling, so no truce lingers forever.
            var add = Math.Min(ExtensionRounds(cfg), MaxTotalRounds(cfg) - cf.TotalRoundsGranted);
            updated = cf with { Votes = votes, RoundsRemaining = cf.RoundsRemaining + add, TotalRoundsGranted = cf.TotalRoundsGranted + add, ExtensionsUsed = cf.ExtensionsUsed + 1 };
        }
        else updated = cf with { Votes = votes };

        // The ceasefire is replaced by Id in place, so list order is preserved.
        var newCeasefires = state.Ceasefires.Select(c => c.Id == ceasefireId ? updated : c).ToList();

        // Vote economy cost: a new vote counts toward the player's votes cast, consumes
        // PeaceCredits and pays the capital fee. Repeat votes are free.
        var newPlayers = alreadyVoted ? state.Players
                       : state.Players.Select(p => p.Id == playerId
                             ? p with { CeasefireVotesCast  = p.CeasefireVotesCast + 1,
                                        LastCeasefireVoteRound  = state.Round,
                                        CeasefireVotesThisRound = VotesUsedThisRound(state, playerId) + 1,
                                        PeaceCredits        = p.PeaceCredits - VoteCreditCost(cfg),
                                        Capital             = p.Capital      - capitalFee }
                             : p).ToList();

        // A repeat vote returns the same player list and charges nothing.
        return (state with { Ceasefires = newCeasefires, Players = newPlayers }, becameActive);
    }

    // ── Breaking ─────────────────────────────────────────────────────────────

    public static (GameState State, Messages.GameEvent? BreakEvent) TryBreak(GameState state, string playerId, string targetIso, BalanceConfig cfg)
    {
        var cf = ActiveFor(state, targetIso);
        if (cf is null) return (state, null);

        var player = state.Players.FirstOrDefault(p => p.Id == playerId);
        var newPlayers = state.Players.Select(p => p.Id == playerId
            ? p with
            {
                Capital            = Math.Max(0, p.Capital - cfg.CeasefireBreakFineM),
                Reputation         = Math.Clamp(p.Reputation - cfg.CeasefireBreakRepLoss, 0, 100),
                SanctionsRoundsRemaining = p.SanctionsRoundsRemaining + cfg.CeasefireBreakSanctionRounds,
                DoomContribution   = p.DoomContribution + cfg.CeasefireBreakCivilianCost,
                CeasefiresBroken   = p.CeasefiresBroken + 1,
                FinesPaidM         = p.FinesPaidM + Math.Min(p.Capital, cfg.CeasefireBreakFineM),
            }
            : p).ToList();

        // Tension jumps in both countries
        var newCountries = state.Countries.Select(c =>
        {
            if (c.Iso != cf.AggressorIso && c.Iso != cf.TargetIso) return c;
            // Tension is clamped to 0..100 and the stage and capacity tier are recomputed from it,
            // so all three stay consistent.
            int newTension = Math.Clamp(c.Tension + cfg.CeasefireBreakTensionJump, 0, 100);
            var newStage   = Balance.TensionToStage(newTension, cfg);
            return c with { Tension = newTension, Stage = newStage, CapacityTier = TensionModelHelpers.ComputeCapacityTier(c.Iso, newStage, newTension, cfg) };
        }).ToList();

        var newTracks = (state.Tracks with
        {
            CivilianCost = state.Tracks.CivilianCost + cfg.CeasefireBreakCivilianCost,
        }).Clamp();

        // The broken ceasefire is removed outright, not kept with another status, so ActiveFor no
        // longer finds it.
        var newCeasefires = state.Ceasefires.Where(c => c.Id != cf.Id).ToList();

        var byIsoBreak = state.Countries.ToDictionary(c => c.Iso);
        // The display name falls back from company name to username to the raw player id.
        var breakerName = player?.CompanyName ?? player?.Username ?? playerId;
        var aggressorName = byIsoBreak.TryGetValue(cf.AggressorIso, out var aggCountry) ? aggCountry.Name : cf.AggressorIso;
        var targetName = byIsoBreak.TryGetValue(cf.TargetIso, out var tgtCountry) ? tgtCountry.Name : cf.TargetIso;
        var breakEvent = new Messages.GameEvent("ceasefire_broken", $"CEASEFIRE BROKEN: {breakerName.ToUpperInvariant()} sold weapons into the {aggressorName} and {targetName} ceasefire. Fine ${cfg.CeasefireBreakFineM}M, reputation " +
            $"-{cfg.CeasefireBreakRepLoss}, sanctioned {cfg.CeasefireBreakSanctionRounds} round(s).", PlayerId: playerId, Iso: targetIso);

        // The break event is tagged with the target iso that was passed in, which may be either
        // party.
        return (state with { Players = newPlayers, Countries = newCountries, Tracks = newTracks, Ceasefires = newCeasefires }, breakEvent);
    }

    // ── Tick ─────────────────────────────────────────────────────────────────

    public static GameState Tick(GameState state, BalanceConfig cfg, List<Messages.GameEvent> events, List<Messages.CountryChange>? countryChanges = null)
    {
        // With no active ceasefire the tracks are left untouched, so the decay below only runs while
        // some agreement holds. Proposed entries would pass through unchanged anyway.
        if (!state.Ceasefires.Any(cf => cf.Status == StatusActive)) return state;

        var byIso   = state.Countries.ToDictionary(c => c.Iso);
        var byId    = state.Players.ToDictionary(p => p.Id);
        var updated = new List<CeasefireAgreement>();

        // Track changes are scaled by player count.
        float ceasefireScale = Balance.PlayerCountTrackScale(state.Players.Count, cfg.BaseInstabilityScale);

        // Tracks decay slightly each round an active ceasefire holds
        var newTracks = state.Tracks with
        {
            Instability = state.Tracks.Instability + cfg.CeasefireActiveInstabilityDecay * ceasefireScale,
            GeoTension  = state.Tracks.GeoTension  + cfg.CeasefireActiveGeoTensionDecay * ceasefireScale,
        };
        // Decay is added to the track values, so the configured decay values are presumably
        // negative. The clamp keeps the tracks in range.
        newTracks = newTracks.Clamp();

        foreach (var cf in state.Ceasefires)
        {
            // Proposed entries pass through unchanged. They do not expire here.
            if (cf.Status != StatusActive) { updated.Add(cf); continue; }

            // Tension relief for both parties
            foreach (var iso in new[] { cf.AggressorIso, cf.TargetIso })
            {
                if (!byIso.TryGetValue(iso, out var country)) continue;
                int newTension = Math.Clamp(country.Tension - cfg.CeasefireTensionDecayPerRound, 0, 100);
                // A change is reported only when tension actually moves, so a country already at 0
                // emits nothing.
                if (newTension != country.Tension)
                {
                    var newStage = Balance.TensionToStage(newTension, cfg);
                    countryChanges?.Add(new Messages.CountryChange(iso, (int)country.Stage, (int)newStage, newTension));
                    // Writing back into byIso means a country in two active ceasefires gets relief
                    // from both in the same tick.
                    byIso[iso] = country with { Tension = newTension, Stage = newStage, CapacityTier = TensionModelHelpers.ComputeCapacityTier(iso, newStage, newTension, cfg) };
                }
            }

            // An expiring ceasefire is not added to the updated list, so it leaves the state once
            // its term ends.
            var remaining = cf.RoundsRemaining - 1;
            if (remaining > 0)
            {
                updated.Add(cf with { RoundsRemaining = remaining });
            }
            else
            {
                // Duration reached 0 on its own — the truce holds, voters gain standing.
                var activeCount = state.Players.Count(p => p.Status == "active");
                // Math.Max keeps the division safe when no player is active. For example, 2 voters
                // out of 4 active players earn half of CeasefireVoterPeaceCredits each.
                float fraction  = (float)cf.Votes.Count / Math.Max(1, activeCount);
                float peaceGain = cfg.CeasefireVoterPeaceCredits * fraction;

                foreach (var voterId in cf.Votes)
                {
                    // A voter who is no longer in the player list is skipped.
                    if (!byId.TryGetValue(voterId, out var p)) continue;
                    byId[voterId] = p with
                    {
                        PeaceContribution   = p.PeaceContribution + peaceGain,
                        CeasefiresCompleted = p.CeasefiresCompleted + 1,
                    };
                }

                events.Add(new Messages.GameEvent("ceasefire_held",
                    $"CEASEFIRE HELD: the {(byIso.TryGetValue(cf.AggressorIso, out var aggHeld) ? aggHeld.Name : cf.AggressorIso)} and {(byIso.TryGetValue(cf.TargetIso, out var tgtHeld) ? tgtHeld.Name : cf.TargetIso)} " +
                    $"ceasefire ran its full term. Voters gain standing toward World Peace.",
                    PlayerId: null, Iso: cf.TargetIso));
            }
        }

        return state with
        {
            Countries  = byIso.Values.ToList(),
            Players    = byId.Values.ToList(),
            Ceasefires = updated,
            Tracks     = newTracks,
        };
    }

    /// <summary>
    /// A country that is not found counts as tension 0.
    /// </summary>
    static int TensionOf(Dictionary<string, CountryState> byIso, string iso)
        => byIso.TryGetValue(iso, out var c) ? c.Tension : 0;

    static string NameOf(Dictionary<string, CountryState> byIso, string iso)
        => byIso.TryGetValue(iso, out var c) ? c.Name : iso;
}
