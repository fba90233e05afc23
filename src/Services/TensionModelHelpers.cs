using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;

namespace ArmsFair.Server.Services;

public static class TensionModelHelpers
{
    /// <summary>
    /// Draws a tier index from cumulative weights against a roll in [0,1). With weights 0.5, 0.3,
    /// 0.2, a roll of 0.65 passes 0.5 and stops under 0.8, giving tier 1.
    /// </summary>
    public static int PickTier(float[] weights, Random rng)
    {
        var roll = rng.NextDouble();
        double cumulative = 0;
        for (int i = 0; i < weights.Length; i++)
        {
            cumulative += weights[i];
            if (roll < cumulative) return i;
        }
        // Reached when the weights sum to less than the roll, so any shortfall goes to the last
        // tier. An empty array returns -1.
        return weights.Length - 1;
    }

    /// <summary>
    /// The array order matches PickTier's indices: 0 is light, 1 is mid, 2 is heavy, and anything
    /// else is WMD.
    /// </summary>
    private static readonly WeaponCategory[] TierLight = [WeaponCategory.SmallArms, WeaponCategory.Vehicles, WeaponCategory.ClassIIDrones];
    private static readonly WeaponCategory[] TierMid   = [WeaponCategory.ClassIVDrones, WeaponCategory.AirDefense, WeaponCategory.CombatHelicopters];
    private static readonly WeaponCategory[] TierHeavy = [WeaponCategory.FighterJets, WeaponCategory.ClassVDrones, WeaponCategory.CruiseMissiles];
    private static readonly WeaponCategory[] TierWMD   = [WeaponCategory.IcbmComponents, WeaponCategory.NuclearWarhead, WeaponCategory.FissileMaterials];

    public static WeaponCategory PickWeaponForTier(int tier, Random rng)
    {
        // Any tier outside 0..2, including -1 from an empty weight array, draws from the WMD pool.
        var pool = tier switch { 0 => TierLight, 1 => TierMid, 2 => TierHeavy, _ => TierWMD };
        return pool[rng.Next(pool.Length)];
    }

    public static int ComputePrice(WeaponCategory weapon, int tension, int hotNeighborCount, BalanceConfig cfg)
    {
        var basePrice = WeaponDemandPrice(weapon, cfg);
        float raw = basePrice
                  + tension * cfg.PriceTensionFactor
                  + hotNeighborCount * cfg.PriceNeighborBonus;
        // The price never drops below the base and never exceeds base × DemandPriceMaxMultiplier.
        // Math.Clamp throws if that maximum is below the base. Example: base 100, tension 40 ×
        // factor 2, and 3 neighbours × bonus 10 give 210, which a multiplier of 2 cuts to 200.
        return (int)Math.Clamp(MathF.Round(raw), basePrice, basePrice * cfg.DemandPriceMaxMultiplier);
    }

    // Overload using the default balance configuration.
    public static int ComputePrice(WeaponCategory weapon, int tension, int hotNeighborCount)
        => ComputePrice(weapon, tension, hotNeighborCount, BalanceConfig.FromDefaults());

    /// <summary>
    /// Demand sale price per weapon category, taken from the balance configuration.
    /// Unknown categories fall back to the small-arms price.
    /// </summary>
    public static int WeaponDemandPrice(WeaponCategory w, BalanceConfig cfg) => w switch
    {
        WeaponCategory.SmallArms           => cfg.DemandPriceSmallArms,
        WeaponCategory.Vehicles            => cfg.DemandPriceVehicles,
        WeaponCategory.ClassIIDrones       => cfg.DemandPriceClassIIDrones,
        WeaponCategory.CombatHelicopters   => cfg.DemandPriceCombatHelicopters,
        WeaponCategory.FighterJets         => cfg.DemandPriceFighterJets,
        WeaponCategory.ClassIVDrones       => cfg.DemandPriceClassIVDrones,
        WeaponCategory.ClassVDrones        => cfg.DemandPriceClassVDrones,
        WeaponCategory.AirDefense          => cfg.DemandPriceAirDefense,
        WeaponCategory.CruiseMissiles      => cfg.DemandPriceCruiseMissiles,
        WeaponCategory.IcbmComponents      => cfg.DemandPriceIcbmComponents,
        WeaponCategory.NuclearWarhead      => cfg.DemandPriceNuclearWarhead,
        WeaponCategory.FissileMaterials    => cfg.DemandPriceFissileMaterials,
        _ => cfg.DemandPriceSmallArms
    };

    /// <summary>
    /// Procurement (in-game acquisition) cost per weapon category, separate from
    /// the demand sale price. Unknown categories fall back to the small-arms cost.
    /// </summary>
    public static int WeaponProcurementCost(WeaponCategory w, BalanceConfig cfg) => w switch
    {
        WeaponCategory.SmallArms           => cfg.CostSmallArms,
        WeaponCategory.Vehicles            => cfg.CostVehicles,
        WeaponCategory.ClassIIDrones       => cfg.CostClassIIDrones,
        WeaponCategory.CombatHelicopters   => cfg.CostCombatHelicopters,
        WeaponCategory.FighterJets         => cfg.CostFighterJets,
        WeaponCategory.ClassIVDrones       => cfg.CostClassIVDrones,
        WeaponCategory.ClassVDrones        => cfg.CostClassVDrones,
        WeaponCategory.AirDefense          => cfg.CostAirDefense,
        WeaponCategory.CruiseMissiles      => cfg.CostCruiseMissiles,
        WeaponCategory.IcbmComponents      => cfg.CostIcbmComponents,
        WeaponCategory.NuclearWarhead      => cfg.CostNuclearWarhead,
        WeaponCategory.FissileMaterials    => cfg.CostFissileMaterials,
        _ => cfg.CostSmallArms
    };

    // Overload using the default balance configuration.
    public static int WeaponProcurementCost(WeaponCategory w) => WeaponProcurementCost(w, BalanceConfig.FromDefaults());

    /// <summary>
    /// Combat power = the sum of positive weapon quantities, each weighted by
    /// (weapon tier + 1). AirDefense and IcbmComponents entries, and keys that
    /// are not weapon categories, do not count.
    /// </summary>
    public static float CombatPower(CountryState c)
    {
        float power = 0f;
        foreach (var (key, qty) in c.WeaponSupply)
        {
            if (qty <= 0) continue;
            if (key == "AirDefense") continue;
            if (key == "IcbmComponents") continue;
            // Keys are weapon-category names as strings, so only keys that parse to the enum
            // count. Each unit weighs tier + 1, so a tier-0 weapon still counts 1, and 3 units at
            // tier 2 add 9.
            if (!Enum.TryParse<WeaponCategory>(key, out var w)) continue;
            power += qty * (Balance.WeaponTier(w) + 1);
        }
        return power;
    }

    /// <summary>
    /// Combined pressure from hot neighbors: stage × 0.5 per neighbor at stage ≥ 2.
    /// </summary>
    public static float ComputeNeighborPressure(IEnumerable<CountryStage> neighborStages)
    {
        float pressure = 0f;
        foreach (var s in neighborStages)
        {
            // Neighbours below stage 2 add nothing. Stages 1, 2 and 4 give 0 + 1 + 2 = 3.
            if (s >= CountryStage.Conflict) pressure += (int)s * 0.5f;
        }
        return pressure;
    }

    /// <summary>
    /// Maps a weapon tier to the (minQty, maxQty) range a country's per-trade ask
    /// for that tier may roll. The top bound is the smaller of the tier's quantity
    /// limit and the cap for the country's <paramref name="capacityTier"/>.
    /// Tiers above 2 use the WMD tables.
    /// </summary>
    public static (int min, int max) TierQtyRange(int tier, int capacityTier = 4) => tier switch
    {
        0 => (1, Math.Min(Balance.TierQtyLight[1], Balance.CapTierQtyLight[capacityTier])),
        1 => (1, Math.Min(Balance.TierQtyMid[1],   Balance.CapTierQtyMid[capacityTier])),
        2 => (1, Math.Min(Balance.TierQtyHeavy[1], Balance.CapTierQtyHeavy[capacityTier])),
        _ => (1, Math.Min(Balance.TierQtyWMD[1],   Balance.CapTierQtyWMD[capacityTier])),
    };

    /// <summary>
    /// Computes a country's seed production-capacity tier (0..4).
    /// Countries in stage 5 get 0. Otherwise the SIPRI value gives a band
    /// {&gt;=6000:4, &gt;=2000:3, &gt;=500:2, &gt;=50:1, else: none}; a boost of 1
    /// applies when tension reaches the high-tension threshold or the stage is
    /// 4 or higher (the boosts do not stack). With a band the result is
    /// band + boost, capped at 4; without one it is a stage-based base tier
    /// plus boost, capped at 3.
    /// </summary>
    public static int ComputeCapacityTier(string iso, CountryStage stage, int tension, BalanceConfig cfg)
    {
        // Stage 5 -> no production capacity at game start.
        if (stage == CountryStage.Collapse) return 0;

        // An unknown ISO code leaves tiv at 0, which yields no SIPRI band.
        SeedService.SipriTiv.TryGetValue(iso, out int tiv);

        // -1 = no SIPRI band (value below 50).
        int cap = tiv >= 500 ? (tiv >= 6000 ? 4 : tiv >= 2000 ? 3 : 2) : (tiv >= 50 ? 1 : -1);

        int tensionBoost = tension >= cfg.HighTensionThreshold ? 1 : 0;
        int stageBoost   = stage >= CountryStage.War ? 1 : 0;
        // Both boosts together still add only 1.
        int boost = Math.Max(tensionBoost, stageBoost); // the two boosts cannot stack

        // The lower bound of cap keeps the boost from ever lowering the band. Example: tiv 2500
        // with stage 4 gives 3 + 1 = 4, and band 4 plus a boost stays 4.
        if (cap >= 0)   // SIPRI band tier plus boost, capped at 4
            return Math.Clamp(cap + boost, cap, 4);

        // No SIPRI band: base tier from the stage, plus boost, capped at 3.
        int band = stage switch
        {
            CountryStage.Stable or CountryStage.UnstablePeace => 0,
            CountryStage.Conflict => 1, CountryStage.Crisis => 2, CountryStage.War => 3, _ => 0
        };
        // Countries without a band top out at 3. Crisis (2) with high tension reaches 3, and
        // War (3) plus a boost stays 3.
        return Math.Clamp(band + boost, 0, 3);
    }

    // Overload using the default balance configuration.
    public static int ComputeCapacityTier(string iso, CountryStage stage, int tension)
        => ComputeCapacityTier(iso, stage, tension, BalanceConfig.FromDefaults());
}
