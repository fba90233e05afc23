/*
 * Holds the fixed list of purchasable weapon categories, each with a display name and a base cost
 * and base profit in whole millions; in every entry the profit is above the cost.
 */
using ArmsFair.Shared.Enums;

namespace ArmsFair.Shared;

public record WeaponEntry(WeaponCategory Category, string DisplayName, int BaseCostMillions, int BaseProfitMillions);

/// <summary>What contractors can buy; the numbers are ProfitEngine's cost and profit tables.</summary>
public static class WeaponCatalog
{
    /// <summary>
    /// Entries keep the written order, from Small Arms at 3 cost and 6 profit to Nuclear Warheads
    /// at 2000 and 3000.
    /// </summary>
    public static readonly IReadOnlyList<WeaponEntry> Items =
    [
        new(WeaponCategory.SmallArms, "Small Arms", 3, 6),
        new(WeaponCategory.Vehicles, "Vehicles", 35, 60),
        new(WeaponCategory.ClassIIDrones, "Class II Drones", 5, 8),
        new(WeaponCategory.CombatHelicopters, "Combat Helicopters", 150, 210),
        new(WeaponCategory.FighterJets, "Fighter Jets", 200, 320),
        new(WeaponCategory.ClassIVDrones, "Class IV Drones", 8, 14),
        new(WeaponCategory.ClassVDrones, "Class V Drones", 75, 120),
        new(WeaponCategory.AirDefense, "Air Defense", 50, 82),
        new(WeaponCategory.CruiseMissiles, "Cruise Missiles", 30, 48),
        new(WeaponCategory.IcbmComponents, "ICBM Components", 20, 35),
        new(WeaponCategory.NuclearWarhead, "Nuclear Warheads", 2000, 3000),
        new(WeaponCategory.FissileMaterials, "Fissile Materials", 150, 260),
    ];
}
