using ArmsFair.Shared;

namespace ArmsFair.Server.Simulation;

/// <summary>
/// Pure conflict-spread math. Inputs describe the zone's exposure; outputs are a spread chance [0,1] and the list of neighbour ISOs that spread into.
/// </summary>
public static class SpreadEngine
{
    /// <summary>Per-turn spread chance from arms sales into the zone, treaty signatories, peacekeeping investors, Stage 4 and instability.</summary>
    public static float ComputeSpreadChance(
        int salesIntoZone, int treatySignatories, int peacekeepingInvestors,
        bool isStage4, bool highInstability, BalanceConfig cfg)
    {
        float chance = cfg.SpreadBaseChance
                     + salesIntoZone * cfg.SpreadPerSale
                     + treatySignatories * cfg.SpreadPerTreaty
                     + peacekeepingInvestors * cfg.SpreadPeacekeepingFlat;
        if (isStage4) chance += cfg.SpreadStage4Bonus;
        // The floor comes before the instability multiplier, so that multiplier scales at least
        // SpreadMin. With a sum of 0.02, a floor of 0.05 and a multiplier of 1.5, the result is
        // 0.075.
        chance = MathF.Max(cfg.SpreadMin, chance);
        if (highInstability) chance *= cfg.SpreadHighInstabilityMul;
        // Only the upper cap is applied after the multiplier.
        return MathF.Min(cfg.SpreadMax, chance);
    }

    /// <summary>Convenience overload using a defaults BalanceConfig.</summary>
    public static float ComputeSpreadChance(
        int salesIntoZone, int treatySignatories, int peacekeepingInvestors,
        bool isStage4, bool highInstability)
        => ComputeSpreadChance(salesIntoZone, treatySignatories, peacekeepingInvestors, isStage4, highInstability,
            BalanceConfig.FromDefaults());

    /// <summary>Returns the subset of neighbour ISOs that spread into, using the seeded rng.</summary>
    public static IEnumerable<string> ComputeSpreads(string sourceIso, IEnumerable<string> neighborIsos, float spreadChance, Random rng)
    {
        // Lazy iterator: the rng is drawn once per neighbour only when enumerated, so enumerating
        // twice draws again and can select different neighbours.
        foreach (var n in neighborIsos)
            if (rng.NextDouble() < spreadChance)
                yield return n;
    }
}
