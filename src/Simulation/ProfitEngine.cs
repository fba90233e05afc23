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
        // Position sales carry no upfront profit.
        if (saleType == SaleType.PositionSell) return 0;

        // The stage indexes the multiplier table directly; a zero multiplier means the stage pays
        // nothing at all.
        var stageMul = Balance.StageMultiplier[(int)stage];
        if (stageMul == 0f) return 0;

        var heatBonus = marketHeat >= cfg.MarketHeatBonusThresh ? cfg.MarketHeatProfitBonus : 1.0f;
        var relBonus  = relationshipPoints >= 15 ? 1.22f
                      : relationshipPoints >= 10 ? 1.15f
                      : relationshipPoints >= 5  ? 1.08f
                      : 1.0f;

        var profit = BaseProfit(weapon);
        var cost = BaseCost(weapon);
        // Stages at or above 1 scale the whole profit; weaker stages only scale the margin above
        // cost. Tanks at 0.5 give 35 + 25 × 0.5 = 47.5.
        var adjustedMargin = stageMul >= 1f
            ? profit * stageMul
            : cost + ((profit - cost) * stageMul);
        // Heat and relationship bonuses multiply together; 15 or more relationship points adds
        // 22%.
        var sale = adjustedMargin * heatBonus * relBonus;

        if (isDualSupply)
            sale *= cfg.DualSupplyProfitMul;

        if (saleType == SaleType.CovertSell)
            sale *= cfg.CovertProfitPremium;

        if (saleType == SaleType.GrayChannelSell)
            sale *= cfg.GrayChannelProfitMultiplier;

        if (saleType == SaleType.AidCoverSell)
            sale *= cfg.AidCoverProfitPenalty;

        // Whatever penalties apply, a sale never returns less than the weapon's base cost.
        sale = MathF.Max(sale, cost);

        // Halves round away from zero, so 47.5 becomes 48.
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
    /// Any category not listed here throws, so new categories need entries in both tables.
    /// </summary>
    private static int BaseProfit(WeaponCategory w) => w switch
    {
        WeaponCategory.SmallArms    =>   6,
        WeaponCategory.Artillery    =>  14,
        WeaponCategory.Drones       =>   8,
        WeaponCategory.Tanks        =>  60,
        WeaponCategory.Ammunition   => 120,
        WeaponCategory.Missiles     =>  48,
        WeaponCategory.Helicopters  => 210,
        WeaponCategory.Radars       =>  35,
        WeaponCategory.AirDefense   =>  82,
        WeaponCategory.Aircraft     => 320,
        WeaponCategory.NuclearWarhead => 3000,
        WeaponCategory.FissileMaterials => 260,
        _ => throw new ArgumentOutOfRangeException(nameof(w))
    };

    private static int BaseCost(WeaponCategory w) => w switch
    {
        WeaponCategory.SmallArms    =>   3,
        WeaponCategory.Artillery    =>   8,
        WeaponCategory.Drones       =>   5,
        WeaponCategory.Tanks        =>  35,
        WeaponCategory.Ammunition   =>  75,
        WeaponCategory.Missiles     =>  30,
        WeaponCategory.Helicopters  => 150,
        WeaponCategory.Radars       =>  20,
        WeaponCategory.AirDefense   =>  50,
        WeaponCategory.Aircraft     => 200,
        WeaponCategory.NuclearWarhead => 2000,
        WeaponCategory.FissileMaterials => 150,
        _ => throw new ArgumentOutOfRangeException(nameof(w))
    };
}
