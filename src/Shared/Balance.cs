using ArmsFair.Shared.Enums;

namespace ArmsFair.Shared;

/// <summary>
/// Static rule tables: license classes 0–4, per-category and per-tier tables, and the
/// tension → stage mapping.
/// </summary>
public static class Balance
{
    // Contracts filled needed for license classes 1, 2, 3 and 4.
    public static readonly int[] LicenseContractThresholds = [3, 8, 15, 25];

    // Indexed by license class 0–4.
    public static readonly int[] MaxSaleActionsPerRound = [2, 3, 4, 5, 6];
    public static readonly int[] PeacekeepingActionsPerClass = [1, 1, 2, 2, 3];
    public static readonly int[] CeasefireVotesPerClass = [1, 2, 2, 3, 3];
    // Procurement cap multiplier per class, applied to the per-tier base cap.
    private static readonly int[] ProcurementCapClassMul = [1, 2, 3, 4, 5];
    private static readonly int[] ProcurementCapByTier = [12, 6, 3, 1];

    // Indexed by (int)WeaponCategory: the license class needed, which is the weapon's tier.
    public static readonly int[] WeaponLicenseRequired =
        Enum.GetValues<WeaponCategory>().Select(WeaponTier).ToArray();

    // Indexed by (int)SaleType: Open, Covert, AidCover, PeaceBroker, DualSupply, GrayChannel.
    public static readonly int[] SaleTypeLicenseRequired = [0, 1, 0, 0, 3, 2];

    // Indexed by (int)CountryStage; a collapsed state pays nothing.
    public static readonly float[] StageMultiplier = [0.6f, 0.8f, 1.0f, 1.2f, 1.5f, 0f];

    // Per-trade ask ranges (min, max) by weapon tier.
    public static readonly int[] TierQtyLight = [1, 20];
    public static readonly int[] TierQtyMid = [1, 10];
    public static readonly int[] TierQtyHeavy = [1, 5];
    public static readonly int[] TierQtyWMD = [1, 2];

    // Upper bound of an ask by the country's capacity tier 0–4.
    public static readonly int[] CapTierQtyLight = [3, 5, 8, 12, 20];
    public static readonly int[] CapTierQtyMid = [2, 3, 5, 7, 10];
    public static readonly int[] CapTierQtyHeavy = [1, 2, 3, 4, 5];
    public static readonly int[] CapTierQtyWMD = [1, 1, 1, 2, 2];

    // Demand tier weights (light, mid, heavy, WMD); elevated when a region runs hot.
    public static readonly float[] WeaponTierWeightsNormal = [0.55f, 0.3f, 0.13f, 0.02f];
    public static readonly float[] WeaponTierWeightsElevated = [0.35f, 0.33f, 0.26f, 0.06f];

    public static int WeaponTier(WeaponCategory w) => w switch
    {
        WeaponCategory.SmallArms or WeaponCategory.Vehicles or WeaponCategory.ClassIIDrones or WeaponCategory.Logistics => 0,
        WeaponCategory.ClassIVDrones or WeaponCategory.AirDefense or WeaponCategory.CombatHelicopters => 1,
        WeaponCategory.FighterJets or WeaponCategory.ClassVDrones or WeaponCategory.CruiseMissiles => 2,
        _ => 3,
    };

    public static int GetProcurementCap(WeaponCategory w, int licenseClass) =>
        ProcurementCapByTier[WeaponTier(w)] * ProcurementCapClassMul[Math.Clamp(licenseClass, 0, 4)];

    /// <summary>The license class that a number of filled contracts earns.</summary>
    public static int LicenseClassFor(int contractsFilled) => LicenseContractThresholds.Count(t => contractsFilled >= t);

    /// <summary>
    /// Per-action track scale: 1 at four players, smaller at bigger tables and larger at smaller
    /// ones, never below <paramref name="minScale"/> nor above 2.
    /// </summary>
    public static float PlayerCountTrackScale(int playerCount, float minScale) =>
        Math.Clamp(4f / Math.Max(1, playerCount), minScale, 2f);

    public static CountryStage TensionToStage(int tension, BalanceConfig cfg) =>
        tension < cfg.TensionStableMax ? CountryStage.Stable
        : tension < cfg.TensionUnstableMax ? CountryStage.UnstablePeace
        : tension < cfg.TensionOpenMax ? CountryStage.Conflict
        : tension < cfg.TensionCrisisMax ? CountryStage.Crisis
        : tension < cfg.TensionWarMax ? CountryStage.War
        : CountryStage.Collapse;
}
