using ArmsFair.Shared;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Simulation;

/// <summary>
/// Nuclear proliferation. Pure: when a country holds at least one IcbmComponents and one FissileMaterials,
/// each turn there is a seeded chance, scaled by its capacity tier, that it assembles a NuclearWarhead. This consumes one
/// of each component, raises geo tension and emits an INTEL event.
/// </summary>
public static class ProliferationEngine
{
    public record Result(List<CountryState> Countries, WorldTracks Tracks, List<HumanCostEvent> Events);

    /// <summary>Apply one proliferation stage over the whole world, returning updated record copies of the countries and tracks.</summary>
    public static Result Run(List<CountryState> countries, WorldTracks tracks, BalanceConfig cfg, Random rng)
    {
        // ToDictionary throws if two countries share an Iso, so Iso must be unique in the input.
        var byIso   = countries.ToDictionary(c => c.Iso, c => c);
        var events  = new List<HumanCostEvent>();
        var tension = 0f;

        // Iterate a snapshot of the values so entries can be replaced in the dictionary during the loop.
        foreach (var country in byIso.Values.ToList())
        {
            if (country.WeaponSupply.GetValueOrDefault("IcbmComponents", 0) < 1 || country.WeaponSupply.GetValueOrDefault("FissileMaterials", 0) < 1)
                continue;   // not both held
            // Not clamped: base 0.1, scale 0.5 and tier 2 give 0.1 * (1 + 1) = 0.2, and any chance
            // of 1 or more always assembles.
            var chance = cfg.ProliferationBaseChance * (1f + cfg.ProliferationCapacityTierScale * country.CapacityTier);
            // The rng is drawn only for countries holding both parts, so with a fixed seed the
            // outcome depends on country order and holdings.
            if (rng.NextDouble() >= chance)
                continue;
            // Copy so the caller's record and its dictionary stay unchanged.
            var ws = new Dictionary<string, int>(country.WeaponSupply);
            ws["IcbmComponents"] = ws["IcbmComponents"] - 1;
            ws["FissileMaterials"] = ws["FissileMaterials"] - 1;
            ws["NuclearWarhead"] = ws.GetValueOrDefault("NuclearWarhead", 0) + 1;
            // Seller lineage: for each consumed component, take one unit from the seller with the largest
            // positive tally and credit that seller as a provenance of the warhead.
            var wbs = new Dictionary<string, Dictionary<string, int>>(country.WeaponSupplyBySeller);
            var newSellers = new Dictionary<string, int>(wbs.GetValueOrDefault("NuclearWarhead") ?? new Dictionary<string, int>());
            foreach (var component in new[] { "IcbmComponents", "FissileMaterials" })
            {
                if (!wbs.TryGetValue(component, out var tally))
                    continue;
                // OrderByDescending is stable, so on a tie the seller enumerated first in the
                // tally wins.
                var pick = tally.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).FirstOrDefault();
                // With no positive tally, FirstOrDefault yields a default pair whose Key is null.
                if (pick.Key is not { } sid)
                    continue;
                // A new inner dictionary replaces the shared one, and a seller reaching zero keeps
                // its entry.
                wbs[component] = new Dictionary<string, int>(tally) { [sid] = pick.Value - 1 };
                newSellers[sid] = newSellers.GetValueOrDefault(sid, 0) + 1;
            }
            // Skipped when no seller was credited, so no empty warhead tally is added.
            if (newSellers.Count > 0) wbs["NuclearWarhead"] = newSellers;
            byIso[country.Iso] = country with { WeaponSupply = ws, WeaponSupplyBySeller = wbs };
            tension += cfg.ProliferationGeoTensionBump;
            events.Add(new HumanCostEvent($"INTEL: {country.Name.ToUpperInvariant()} HAS ASSEMBLED A NUCLEAR WEAPON FROM ACQUIRED COMPONENTS.", country.Iso, 0f));
        }

        var newTracks = events.Count > 0 ? (tracks with { GeoTension = tracks.GeoTension + tension }).Clamp() : tracks;
        return new Result(byIso.Values.ToList(), newTracks, events);
    }
}
