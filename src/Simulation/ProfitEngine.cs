using System;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;

namespace ArmsFair.Server.Simulation;

public static class ProfitEngine
{
    public static int Calculate(
        WeaponCategory weapon,
        CountryStage stage,
        SaleType saleType,
        bool isDualSupply,
        int marketHeat,
        int relationshipPoints,
        BalanceConfig cfg)
    {
        // PeaceBroker sales carry no upfront profit.
        if (saleType == SaleType.PeaceBroker) return 0;

        // The stage enum value indexes the multiplier table directly, and a zero multiplier means
        // that stage cannot be sold to.
        var stageMul = Balance.StageMultiplier[(int)stage];
        if (stageMul == 0f) return 0;

        // Relationship bonuses are step tiers: 4 points gives none, 5–9 gives 8%, 10–14 gives 15%
        // and 15 or more gives 22%.
        var heatBonus = marketHeat >= cfg.MarketHeatBonusThresh ? cfg.MarketHeatProfitBonus : 1.0f;
        var relBonus  = relationshipPoints >= 15 ? 1.22f
                      : relationshipPoints >= 10 ? 1.15f
                      : relationshipPoints >= 5  ? 1.08f
                      : 1.0f;

        var profit = BaseProfit(weapon);
        var cost = BaseCost(weapon);
        // Stages at or above 1 scale the whole profit; weaker stages only scale the margin above
        // cost. Vehicles at 0.5 give 35 + 25 × 0.5 = 47.5.
        var adjustedMargin = stageMul >= 1f
            ? profit * stageMul
            : cost + ((profit - cost) * stageMul);
        var sale = adjustedMargin * heatBonus * relBonus;

        if (isDualSupply)
            sale *= cfg.DualSupplyProfitMul;

        // Only one sale-type branch can apply, since saleType holds a single value.
        if (saleType == SaleType.Covert)
            sale *= cfg.CovertProfitPremium;

        if (saleType == SaleType.GrayChannel)
            sale *= cfg.GrayChannelProfitMultiplier;

        if (saleType == SaleType.AidCover)
            sale *= cfg.AidCoverProfitPenalty;

        // The price is floored at the base cost, so penalties never sell below cost. Example: a
        // SmallArms sale reduced to 2.4 becomes 3.
        sale = MathF.Max(sale, cost);

        // Example: SmallArms at stage multiplier 1 with 10 relationship points gives 6 × 1.15 =
        // 6.9, which rounds to 7.
        return (int)MathF.Round(sale, MidpointRounding.AwayFromZero);
    }

    /// <summary>Overload that uses the default config.</summary>
    public static int Calculate(
        WeaponCategory weapon,
        CountryStage stage,
        SaleType saleType,
        bool isDualSupply,
        int marketHeat,
        int relationshipPoints)
        => Calculate(weapon, stage, saleType, isDualSupply, marketHeat, relationshipPoints,
            BalanceConfig.FromDefaults());

    /// <summary>
    /// In every row the base profit exceeds the base cost, so the margin scaled in Calculate is
    /// positive. Any unlisted category throws.
    /// </summary>
    private static int BaseProfit(WeaponCategory w) => w switch
    {
        WeaponCategory.SmallArms         =>    6,
        WeaponCategory.ClassIVDrones     =>   14,
        WeaponCategory.ClassIIDrones     =>    8,
        WeaponCategory.Vehicles          =>   60,
        WeaponCategory.ClassVDrones      =>  120,
        WeaponCategory.CruiseMissiles    =>   48,
        WeaponCategory.CombatHelicopters =>  210,
        WeaponCategory.IcbmComponents    =>   35,
        WeaponCategory.AirDefense        =>   82,
        WeaponCategory.FighterJets       =>  320,
        WeaponCategory.NuclearWarhead    => 3000,
        WeaponCategory.FissileMaterials  =>  260,
        _ => throw new ArgumentOutOfRangeException(nameof(w))
    };

    /// <summary>
    /// These costs are both the floor of each sale and the base that weak stages scale from.
    /// </summary>
    private static int BaseCost(WeaponCategory w) => w switch
    {
        WeaponCategory.SmallArms         =>    3,
        WeaponCategory.ClassIVDrones     =>    8,
        WeaponCategory.ClassIIDrones     =>    5,
        WeaponCategory.Vehicles          =>   35,
        WeaponCategory.ClassVDrones      =>   75,
        WeaponCategory.CruiseMissiles    =>   30,
        WeaponCategory.CombatHelicopters =>  150,
        WeaponCategory.IcbmComponents    =>   20,
        WeaponCategory.AirDefense        =>   50,
        WeaponCategory.FighterJets       =>  200,
        WeaponCategory.NuclearWarhead    => 2000,
        WeaponCategory.FissileMaterials  =>  150,
        _ => throw new ArgumentOutOfRangeException(nameof(w))
    };
}
