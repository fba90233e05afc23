/*
 * Applies one round of combat attrition between every pair of warring countries, then raises world
 * geo-tension and casualty tracks by the number of pairs that fought. Apply first collects
 * unordered pairs of countries that are both in Conflict or Collapse and are linked by adjacency
 * or by a seeded conflict target. It then resolves the pairs one after another against a shared
 * dictionary keyed by ISO code. Attrit applies each loss fraction by returning a new CountryState,
 * so a country in several pairs is hit repeatedly, each time from its already reduced stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Server.Services;

namespace ArmsFair.Server.Simulation;

public static class LanchesterEngine
{
    /// <summary>
    /// ActivePairs counts only pairs where at least one side had positive combat power.
    /// </summary>
    public record Result(List<CountryState> Countries, WorldTracks Tracks, int ActivePairs);

    /// <summary>
    /// Keys are compared against WeaponSupply keys, which are strings; these stocks never shrink
    /// from combat.
    /// </summary>
    private static readonly HashSet<string> ExemptCategories = new()
    {
        "AirDefense", "IcbmComponents", "NuclearWarhead", "FissileMaterials"
    };

    public static Result Apply(
        List<CountryState> countries,
        WorldTracks tracks,
        Dictionary<string, string[]> adjacency,
        BalanceConfig cfg)
    {
        // With attrition disabled, the inputs come back unchanged and no pairs are reported.
        if (!cfg.LanchesterEnabled || cfg.LanchesterBeta <= 0f)
            return new Result(countries, tracks, 0);

        // ToDictionary throws if two countries share an ISO code.
        var dict = countries.ToDictionary(c => c.Iso);
        var pairs = new List<(string A, string B)>();
        var seen = new HashSet<(string, string)>();

        foreach (var c in countries)
        {
            if (c.Stage != CountryStage.Conflict && c.Stage != CountryStage.Collapse) continue;
            var neighbors = adjacency.TryGetValue(c.Iso, out var adj) ? adj : Array.Empty<string>();
            var enemies = SeedService.ConflictTargets.TryGetValue(c.Iso, out var targets)
                ? (IEnumerable<string>)targets
                : Array.Empty<string>();

            // Adjacency and conflict targets may name the same country; the seen set below absorbs
            // the duplicate.
            foreach (var other in neighbors.Concat(enemies))
            {
                if (other == c.Iso) continue;
                if (!dict.TryGetValue(other, out var oc)) continue;
                if (oc.Stage != CountryStage.Conflict && oc.Stage != CountryStage.Collapse) continue;

                // The key is ordered by ordinal comparison, so A→B and B→A map to one pair and
                // fight only once per round.
                var key = string.CompareOrdinal(c.Iso, other) < 0
                    ? (c.Iso, other)
                    : (other, c.Iso);
                if (seen.Add(key)) pairs.Add(key);
            }
        }

        int activePairs = 0;
        foreach (var (iso, other) in pairs)
        {
            // Reading from dict rather than the input list means earlier pairs' losses lower this
            // pair's combat power.
            var A = dict[iso];
            var B = dict[other];
            var pA = TensionModelHelpers.CombatPower(A);
            var pB = TensionModelHelpers.CombatPower(B);
            if (pA <= 0f && pB <= 0f) continue;

            activePairs++;
            // Each side loses in proportion to enemy power over its own, floored at 1 to avoid
            // division by zero. Example: beta 0.1, pA 50, pB 100 gives lossA 0.2 and lossB 0.05,
            // each capped at LanchesterMaxLossPerRound.
            var lossA = Math.Clamp(cfg.LanchesterBeta * (pB / Math.Max(pA, 1f)), 0f, cfg.LanchesterMaxLossPerRound);
            var lossB = Math.Clamp(cfg.LanchesterBeta * (pA / Math.Max(pB, 1f)), 0f, cfg.LanchesterMaxLossPerRound);
            if (lossA > 0f) dict[iso] = Attrit(A, lossA);
            if (lossB > 0f) dict[other] = Attrit(B, lossB);
        }

        // The tension added is capped by GeoTensionCap however many pairs fought; casualties are
        // not capped here beyond Clamp.
        var tensionAdd = Math.Min(activePairs * cfg.LanchesterGeoTensionPerPair, TrackEngine.GeoTensionCap(cfg));
        var newTracks = activePairs > 0
            ? (tracks with
            {
                GeoTension = tracks.GeoTension + tensionAdd,
                EstimatedCasualties = tracks.EstimatedCasualties + activePairs * cfg.LanchesterCasualtiesPerPair,
            }).Clamp()
            : tracks;

        var outCountries = new List<CountryState>(dict.Count);
        foreach (var country in dict.Values)
            outCountries.Add(country);

        return new Result(outCountries, newTracks, activePairs);
    }

    private static CountryState Attrit(CountryState c, float frac)
    {
        Dictionary<string, int>? newWeapons = null;
        Dictionary<string, Dictionary<string, int>>? newBySeller = null;

        foreach (var (w, qty) in c.WeaponSupply)
        {
            if (qty <= 0) continue;
            if (ExemptCategories.Contains(w)) continue;
            // Ceiling means any positive fraction removes at least one unit. Example: qty 7 at 0.2
            // gives ceil(1.4) = 2, leaving 5.
            var loss = Math.Min(qty, (int)Math.Ceiling(qty * frac));
            if (loss <= 0) continue;

            // The supply maps are copied only on the first actual change, so the input country is
            // never mutated.
            newWeapons ??= new Dictionary<string, int>(c.WeaponSupply);
            newWeapons[w] = qty - loss;

            if (c.WeaponSupplyBySeller.TryGetValue(w, out var suppliers) && suppliers.Count > 0)
            {
                var supplierTotal = suppliers.Values.Sum();
                if (supplierTotal > 0)
                {
                    newBySeller ??= new Dictionary<string, Dictionary<string, int>>(c.WeaponSupplyBySeller);
                    var scaled = new Dictionary<string, int>(suppliers);
                    foreach (var (sup, sq) in suppliers)
                    {
                        // The loss is shared across sellers by their share of the total, rounding
                        // each share separately. Example: loss 2 with sellers 3 and 1 gives shares
                        // 1.5 and 0.5, which MathF.Round's default to-even rounding turns into 2
                        // and 0. The seller totals can therefore drift slightly from the new
                        // quantity.
                        var supLoss = (int)MathF.Round(loss * ((float)sq / supplierTotal));
                        scaled[sup] = Math.Max(0, sq - supLoss);
                    }
                    newBySeller[w] = scaled;
                }
            }
        }

        // When no weapon lost anything, the same instance is returned.
        if (newWeapons is null) return c;
        return c with { WeaponSupply = newWeapons, WeaponSupplyBySeller = newBySeller ?? c.WeaponSupplyBySeller };
    }
}
