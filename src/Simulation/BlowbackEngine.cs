/*
 * Computes blowback for an arms sale from a BalanceConfig: ComputeTraceChance gives the chance
 * that a sale is traced, IsTraced rolls that chance against a Random, and ComputeRepLoss gives the
 * reputation lost. Each computation takes a per-weapon base value from the config and adds flat
 * modifiers for the sale's conditions. The overloads without a config use
 * BalanceConfig.FromDefaults(). The class holds no state, and its only randomness comes from the
 * Random passed in.
 */
namespace ArmsFair.Server.Simulation;

using ArmsFair.Shared;
using ArmsFair.Shared.Enums;

public static class BlowbackEngine
{
    public static float ComputeTraceChance(
        WeaponCategory weapon, SaleType saleType,
        bool isAidExposed, bool isGrayChannel, bool isVostok, bool highLatentRisk,
        CountryStage stage, BalanceConfig cfg)
    {
        // Each listed WeaponCategory maps to its own config field, and any other value, such as an
        // undefined cast integer, throws ArgumentOutOfRangeException.
        float baseChance = weapon switch
        {
            WeaponCategory.SmallArms => cfg.TraceSmallArms,
            WeaponCategory.Vehicles => cfg.TraceVehicles,
            WeaponCategory.ClassIIDrones => cfg.TraceClassIIDrones,
            WeaponCategory.CombatHelicopters => cfg.TraceCombatHelicopters,
            WeaponCategory.FighterJets => cfg.TraceFighterJets,
            WeaponCategory.ClassIVDrones => cfg.TraceClassIVDrones,
            WeaponCategory.ClassVDrones => cfg.TraceClassVDrones,
            WeaponCategory.AirDefense => cfg.TraceAirDefense,
            WeaponCategory.CruiseMissiles => cfg.TraceCruiseMissiles,
            WeaponCategory.IcbmComponents => cfg.TraceIcbmComponents,
            WeaponCategory.NuclearWarhead => cfg.TraceNuclearWarhead,
            WeaponCategory.FissileMaterials => cfg.TraceFissileMaterials,
            _ => throw new ArgumentOutOfRangeException(nameof(weapon))
        };

        // Modifiers add independently. For example, a covert sale in a Crisis country yields the
        // base value plus TraceModCovert plus TraceModCrisis.
        float chance = baseChance;
        if (saleType == SaleType.Covert) chance += cfg.TraceModCovert;
        if (isAidExposed) chance += cfg.TraceModAidExposed;
        if (isGrayChannel) chance += cfg.TraceModGrayChannel;
        if (isVostok) chance += cfg.TraceModVostok;
        if (highLatentRisk) chance += cfg.TraceModHighLatentRisk;
        // Stage holds a single value, so at most one of the Conflict and Crisis modifiers applies.
        if (stage == CountryStage.Conflict) chance += cfg.TraceModHotWar;
        if (stage == CountryStage.Crisis) chance += cfg.TraceModCrisis;
        // Only negative sums are clamped, and they become 0; sums above 1 are returned unchanged.
        return MathF.Max(0f, chance);
    }

    public static float ComputeTraceChance(
        WeaponCategory weapon, SaleType saleType,
        bool isAidExposed, bool isGrayChannel, bool isVostok, bool highLatentRisk,
        CountryStage stage)
        => ComputeTraceChance(weapon, saleType, isAidExposed, isGrayChannel, isVostok, highLatentRisk, stage, BalanceConfig.FromDefaults());

    public static int ComputeRepLoss(WeaponCategory weapon, SaleType saleType, bool isDualSupply, BalanceConfig cfg)
    {
        int baseLoss = weapon switch
        {
            WeaponCategory.SmallArms => cfg.RepLossBlowbackSmallArms,
            WeaponCategory.Vehicles => cfg.RepLossBlowbackVehicles,
            WeaponCategory.ClassIIDrones => cfg.RepLossBlowbackClassIIDrones,
            WeaponCategory.CombatHelicopters => cfg.RepLossBlowbackCombatHelicopters,
            WeaponCategory.FighterJets => cfg.RepLossBlowbackFighterJets,
            WeaponCategory.ClassIVDrones => cfg.RepLossBlowbackClassIVDrones,
            WeaponCategory.ClassVDrones => cfg.RepLossBlowbackClassVDrones,
            WeaponCategory.AirDefense => cfg.RepLossBlowbackAirDefense,
            WeaponCategory.CruiseMissiles => cfg.RepLossBlowbackCruiseMissiles,
            WeaponCategory.IcbmComponents => cfg.RepLossBlowbackIcbmComponents,
            WeaponCategory.NuclearWarhead => cfg.RepLossBlowbackNuclearWarhead,
            WeaponCategory.FissileMaterials => cfg.RepLossBlowbackFissileMaterials,
            _ => throw new ArgumentOutOfRangeException(nameof(weapon))
        };

        // Unlike the trace chance, the loss is not clamped, so it keeps whatever sign the summed
        // config values give.
        int loss = baseLoss;
        if (saleType == SaleType.Covert) loss += cfg.RepLossBlowbackCovertBonus;
        if (isDualSupply) loss += cfg.RepLossBlowbackDualSupply;
        return loss;
    }

    public static int ComputeRepLoss(WeaponCategory weapon, SaleType saleType, bool isDualSupply)
        => ComputeRepLoss(weapon, saleType, isDualSupply, BalanceConfig.FromDefaults());

    /// <summary>
    /// NextDouble returns a value in [0, 1), so a chance of 0 is never traced and any chance of 1
    /// or more is always traced.
    /// </summary>
    public static bool IsTraced(float traceChance, Random rng)
        => rng.NextDouble() < traceChance;
}
