/*
 * Holds every tunable as an init-only property with a default, so a game's settings can differ
 * from the defaults through an object initializer or a `with` copy while the remaining values keep
 * the figures below. Balance.TensionToStage reads the five tension bounds, and
 * EndgameMetrics.WorldPeacePercent reads the two world-peace values. Being a record, two configs
 * with the same values compare equal.
 */
namespace ArmsFair.Shared;

/// <summary>
/// Every tunable the simulation reads, one property each. A game carries its own copy
/// (GameState.Balance); FromDefaults() gives the values below.
/// </summary>
public record BalanceConfig
{
    /// <summary>
    /// Builds a new instance on every call, so games never share one object, and init-only
    /// properties keep it fixed once built.
    /// </summary>
    public static BalanceConfig FromDefaults() => new();

    // ── Players and the world at start ──
    public int StartingCapital { get; init; } = 500;
    public int StartingReputation { get; init; } = 70;
    /// <summary>
    /// Starting track values lie inside the 0..100 range that WorldTracks.Clamp enforces.
    /// </summary>
    public float StartingMarketHeat { get; init; } = 20f;
    public float StartingInstability { get; init; } = 25f;
    /// <summary>
    /// If applied as the opening tracks, Instability and GeoTension of 25 give a WorldPeacePercent
    /// calm factor of (100 − 25) / 95 ≈ 0.79.
    /// </summary>
    public float StartingGeoTension { get; init; } = 25f;

    // ── Tension → stage (upper bounds, exclusive) ──
    public int TensionStableMax { get; init; } = 20;
    /// <summary>
    /// TensionToStage compares with strict less-than, so at these defaults 0–19 is Stable, 20–39
    /// UnstablePeace, 40–59 Conflict, 60–79 Crisis, 80–94 War and 95 or more Collapse; for example,
    /// tension 20 is already UnstablePeace. The bounds must rise in this order, or later stages can
    /// no longer be reached.
    /// </summary>
    public int TensionUnstableMax { get; init; } = 40;
    public int TensionOpenMax { get; init; } = 60;
    public int TensionCrisisMax { get; init; } = 80;
    /// <summary>
    /// Tension at or above this value maps to Collapse, whose entry in Balance.StageMultiplier is
    /// 0.
    /// </summary>
    public int TensionWarMax { get; init; } = 95;
    /// <summary>
    /// At its default it falls inside the Crisis band (60–79) and is not one of the stage bounds.
    /// </summary>
    public int HighTensionThreshold { get; init; } = 70;

    // ── Market and profit ──
    public float MarketHeatInflationThresh { get; init; } = 70f;
    public float MarketHeatProcurementSurge { get; init; } = 1.25f;
    public int MarketHeatBonusThresh { get; init; } = 60;
    public float MarketHeatProfitBonus { get; init; } = 1.15f;
    /// <summary>
    /// Covert sales need license class 1 in Balance.SaleTypeLicenseRequired, which LicenseClassFor
    /// grants at 3 filled contracts.
    /// </summary>
    public float CovertProfitPremium { get; init; } = 1.4f;
    /// <summary>
    /// GrayChannel needs class 2, which takes 8 filled contracts.
    /// </summary>
    public float GrayChannelProfitMultiplier { get; init; } = 0.9f;
    public float AidCoverProfitPenalty { get; init; } = 0.6f;
    /// <summary>
    /// DualSupply needs class 3, which takes 15 filled contracts, the highest sale-type
    /// requirement.
    /// </summary>
    public float DualSupplyProfitMul { get; init; } = 2f;
    /// <summary>
    /// Counted in rounds, against the last-supplied round per country that
    /// PlayerProfile.RecentSupply keeps.
    /// </summary>
    public int DualSupplyCooldownRounds { get; init; } = 3;

    // ── Sale consequences (Consequences step) ──
    public int OpenSaleRepCost { get; init; } = 1;
    public int AggressorSaleRepCost { get; init; } = 3;
    /// <summary>
    /// Chances in this class are fractions from 0 to 1, not percentages.
    /// </summary>
    public float SanctionsEventChance { get; init; } = 0.15f;
    /// <summary>
    /// Fine amounts carry the same M suffix as PlayerProfile.FinesPaidM.
    /// </summary>
    public int SanctionsFineM { get; init; } = 50;
    public int SanctionsRounds { get; init; } = 1;
    /// <summary>
    /// A fraction of capital: applied to the default starting capital of 500 it is 25.
    /// </summary>
    public float PeaceBrokerCapitalPct { get; init; } = 0.05f;
    public int PeaceBrokerRepGain { get; init; } = 3;
    public float PeaceBrokerPeaceContribution { get; init; } = 6f;
    public int AidCoverRepGain { get; init; } = 2;
    public float AidCoverPeaceContribution { get; init; } = 2f;
    public float ScandalChance { get; init; } = 0.3f;
    public int ScandalFineM { get; init; } = 40;
    public int ScandalRounds { get; init; } = 1;
    public int CovertLatentRiskPerSale { get; init; } = 5;
    /// <summary>
    /// At 5 per covert sale, LatentRisk reaches this threshold of 40 after eight covert sales if
    /// nothing else changes it.
    /// </summary>
    public int HighLatentRiskThreshold { get; init; } = 40;
    public float DoomPerTrackPoint { get; init; } = 1f;
    /// <summary>
    /// Measured in rounds, and CountryOrder.PostedRound records the round an order was posted.
    /// </summary>
    public int OrderMaxAgeRounds { get; init; } = 4;

    // ── Tracks (TrackEngine) ──
    public float SaleMarketHeatPerUnitTier { get; init; } = 0.15f;
    public float SaleInstabilityPerUnitTier { get; init; } = 0.12f;
    public float SaleGeoTensionPerUnitTier { get; init; } = 0.1f;
    /// <summary>
    /// Ceiling for a single sale, set against per-unit-tier rates of 0.1 to 0.15.
    /// </summary>
    public float SaleTrackMaxPerSale { get; init; } = 4f;
    public float PeaceBrokerTrackRelief { get; init; } = 2f;
    public int SaleCountryTensionPerUnitTier { get; init; } = 1;
    /// <summary>
    /// The integer country-tension counterpart of the float track rates: 1 per unit tier, at most 6
    /// per sale.
    /// </summary>
    public int SaleCountryTensionMax { get; init; } = 6;
    public int SaleNeighborTension { get; init; } = 1;
    public float GeoTensionCapPerRound { get; init; } = 6f;
    /// <summary>
    /// Cooling values ending in Pct are fractions, 0.06 here and 0.1 for market heat, while
    /// CountryTensionCooling is a whole tension point.
    /// </summary>
    public float TrackCoolingPct { get; init; } = 0.06f;
    public float MarketHeatCoolingPct { get; init; } = 0.1f;
    public int CountryTensionCooling { get; init; } = 1;
    public float BaseInstabilityScale { get; init; } = 0.5f;

    // ── Demand orders ──
    public float PriceTensionFactor { get; init; } = 0.5f;
    public float PriceNeighborBonus { get; init; } = 3f;
    /// <summary>
    /// If it multiplies the base price, small arms at a base of 8 would reach at most 16.
    /// </summary>
    public float DemandPriceMaxMultiplier { get; init; } = 2f;
    /// <summary>
    /// There is one base price per category except Logistics, and each default is higher than the
    /// matching Cost default further down, for example 8 against 3 for small arms and 3200 against
    /// 2000 for nuclear warheads.
    /// </summary>
    public int DemandPriceSmallArms { get; init; } = 8;
    public int DemandPriceVehicles { get; init; } = 70;
    public int DemandPriceClassIIDrones { get; init; } = 10;
    public int DemandPriceCombatHelicopters { get; init; } = 240;
    public int DemandPriceFighterJets { get; init; } = 360;
    public int DemandPriceClassIVDrones { get; init; } = 18;
    public int DemandPriceClassVDrones { get; init; } = 140;
    public int DemandPriceAirDefense { get; init; } = 95;
    public int DemandPriceCruiseMissiles { get; init; } = 55;
    public int DemandPriceIcbmComponents { get; init; } = 40;
    public int DemandPriceNuclearWarhead { get; init; } = 3200;
    public int DemandPriceFissileMaterials { get; init; } = 300;
    public int CostSmallArms { get; init; } = 3;
    public int CostVehicles { get; init; } = 35;
    public int CostClassIIDrones { get; init; } = 5;
    public int CostCombatHelicopters { get; init; } = 150;
    public int CostFighterJets { get; init; } = 200;
    public int CostClassIVDrones { get; init; } = 8;
    public int CostClassVDrones { get; init; } = 75;
    public int CostAirDefense { get; init; } = 50;
    public int CostCruiseMissiles { get; init; } = 30;
    public int CostIcbmComponents { get; init; } = 20;
    public int CostNuclearWarhead { get; init; } = 2000;
    public int CostFissileMaterials { get; init; } = 150;

    // ── Covert exposure and blowback ──
    public float GrayChannelExposureChance { get; init; } = 0.45f;
    public float DualSupplyExposureChance { get; init; } = 0.5f;
    public int CovertExposureRepLoss { get; init; } = 10;
    public float CovertExposureCivilianCost { get; init; } = 5f;
    public int CovertScandalSkipRounds { get; init; } = 1;
    /// <summary>
    /// Per-category values run from 0.05 for small arms up to 0.5 for nuclear warheads.
    /// </summary>
    public float TraceSmallArms { get; init; } = 0.05f;
    public float TraceVehicles { get; init; } = 0.1f;
    public float TraceClassIIDrones { get; init; } = 0.06f;
    public float TraceCombatHelicopters { get; init; } = 0.15f;
    public float TraceFighterJets { get; init; } = 0.2f;
    public float TraceClassIVDrones { get; init; } = 0.08f;
    public float TraceClassVDrones { get; init; } = 0.15f;
    public float TraceAirDefense { get; init; } = 0.1f;
    public float TraceCruiseMissiles { get; init; } = 0.15f;
    public float TraceIcbmComponents { get; init; } = 0.25f;
    public float TraceNuclearWarhead { get; init; } = 0.5f;
    public float TraceFissileMaterials { get; init; } = 0.35f;
    /// <summary>
    /// The modifiers are signed, and GrayChannel's is negative; if they are added to a base value,
    /// a covert small-arms sale would come to 0.05 + 0.1 = 0.15.
    /// </summary>
    public float TraceModCovert { get; init; } = 0.1f;
    public float TraceModAidExposed { get; init; } = 0.05f;
    public float TraceModGrayChannel { get; init; } = -0.05f;
    public float TraceModVostok { get; init; } = 0.1f;
    public float TraceModHighLatentRisk { get; init; } = 0.1f;
    public float TraceModHotWar { get; init; } = 0.05f;
    public float TraceModCrisis { get; init; } = 0.1f;
    /// <summary>
    /// Integer reputation losses by category, from 2 for small arms up to 25 for nuclear warheads.
    /// </summary>
    public int RepLossBlowbackSmallArms { get; init; } = 2;
    public int RepLossBlowbackVehicles { get; init; } = 4;
    public int RepLossBlowbackClassIIDrones { get; init; } = 3;
    public int RepLossBlowbackCombatHelicopters { get; init; } = 6;
    public int RepLossBlowbackFighterJets { get; init; } = 8;
    public int RepLossBlowbackClassIVDrones { get; init; } = 4;
    public int RepLossBlowbackClassVDrones { get; init; } = 6;
    public int RepLossBlowbackAirDefense { get; init; } = 3;
    public int RepLossBlowbackCruiseMissiles { get; init; } = 7;
    public int RepLossBlowbackIcbmComponents { get; init; } = 12;
    public int RepLossBlowbackNuclearWarhead { get; init; } = 25;
    public int RepLossBlowbackFissileMaterials { get; init; } = 15;
    public int RepLossBlowbackCovertBonus { get; init; } = 2;
    public int RepLossBlowbackDualSupply { get; init; } = 4;

    // ── Peacekeeping and world peace ──
    public int PeacekeepingCost { get; init; } = 10;
    /// <summary>
    /// A flat cost and a share of capital sit side by side; 5% of 500 capital is 25, against the
    /// flat 10.
    /// </summary>
    public float PeacekeepingCostPctOfCapital { get; init; } = 0.05f;
    public float PeaceCreditDropMinChance { get; init; } = 0.2f;
    /// <summary>
    /// Together with the minimum above, this bounds a chance range of 0.2 to 0.9.
    /// </summary>
    public float PeaceCreditDropMaxChance { get; init; } = 0.9f;
    /// <summary>
    /// WorldPeacePercent divides by 100 minus this value, so calm is 1 once the worse of
    /// Instability and GeoTension is 5 or lower; at 52.5 it is 47.5 / 95 = 0.5.
    /// </summary>
    public float WorldPeaceCalmThreshold { get; init; } = 5f;
    /// <summary>
    /// Players' PeaceContribution is summed and divided by this target, raised to at least 1; a
    /// table total of 30 gives 0.5, so with full calm the percent would be 50.
    /// </summary>
    public float WorldPeaceContributionTarget { get; init; } = 60f;

    // ── Ceasefires ──
    public int CeasefireVotesPerRound { get; init; } = 3;
    public int CeasefireExtensionRounds { get; init; } = 2;
    public int CeasefireMaxExtensions { get; init; } = 3;
    /// <summary>
    /// If the round counts add together, 3 base + 2 random + 1 low-tension bonus + 3 extensions × 2
    /// comes to 12, so this 10-round cap can take effect.
    /// </summary>
    public int CeasefireMaxTotalRounds { get; init; } = 10;
    public int CeasefireVoteCreditCost { get; init; } = 1;
    public int CeasefireVoteCapitalFloor { get; init; } = 10;
    /// <summary>
    /// On 500 capital, 5% is 25, above the floor of 10.
    /// </summary>
    public float CeasefireVoteCapitalPctOfCapital { get; init; } = 0.05f;
    public int CeasefireBaseRounds { get; init; } = 3;
    public int CeasefireRandExtraRounds { get; init; } = 2;
    /// <summary>
    /// Equals the default TensionUnstableMax, so "low" here means below the Conflict band.
    /// </summary>
    public int CeasefireLowTensionThreshold { get; init; } = 40;
    public int CeasefireLowTensionBonusRounds { get; init; } = 1;
    public int CeasefireTensionDecayPerRound { get; init; } = 5;
    public float CeasefireActiveInstabilityDecay { get; init; } = -1f;
    /// <summary>
    /// Stored as negative values, so they act as decreases when added.
    /// </summary>
    public float CeasefireActiveGeoTensionDecay { get; init; } = -1f;
    public float CeasefireVoterPeaceCredits { get; init; } = 10f;
    public int CeasefireBreakFineM { get; init; } = 100;
    public int CeasefireBreakRepLoss { get; init; } = 15;
    public int CeasefireBreakSanctionRounds { get; init; } = 2;
    public float CeasefireBreakCivilianCost { get; init; } = 5f;
    /// <summary>
    /// A jump of 15 moves tension 30 (UnstablePeace) to 45, which TensionToStage maps to Conflict.
    /// </summary>
    public int CeasefireBreakTensionJump { get; init; } = 15;

    // ── Coups ──
    public int CoupVoteMinCost { get; init; } = 50;
    public float CoupVoteCostPctOfCapital { get; init; } = 0.05f;
    public float CoupVoteCostRoundGrowth { get; init; } = 0.05f;
    public float CoupVoteCostDoomGrowth { get; init; } = 1.0f;
    /// <summary>
    /// Under the default bounds, tension 30 plus this jump reaches 60, which maps to Crisis.
    /// </summary>
    public int CoupSuccessTensionJump { get; init; } = 30;
    public int CoupPartialTensionJump { get; init; } = 12;
    /// <summary>
    /// There is one chance per CoupOutcome value, listed in the enum's order.
    /// </summary>
    public float CoupSuccessChance { get; init; } = 0.25f;
    public float CoupPartialChance { get; init; } = 0.2f;
    public float CoupFailConcealedChance { get; init; } = 0.4f;
    public float CoupFailExposedChance { get; init; } = 0.3f;
    public float CoupBlowbackChance { get; init; } = 0.1f;
    public float CoupBlowbackGeoTension { get; init; } = 5f;
    public int CoupFailExposedRepHit { get; init; } = 10;
    public int CoupBlowbackRepHit { get; init; } = 15;

    // ── Spread, proliferation, attrition ──
    public float SpreadBaseChance { get; init; } = 0.02f;
    public float SpreadPerSale { get; init; } = 0.02f;
    public float SpreadPerTreaty { get; init; } = -0.02f;
    /// <summary>
    /// Negative values here reduce the spread chance.
    /// </summary>
    public float SpreadPeacekeepingFlat { get; init; } = -0.02f;
    public float SpreadStage4Bonus { get; init; } = 0.05f;
    public float SpreadMin { get; init; } = 0.05f;
    /// <summary>
    /// Bounds of 0.05 and 0.5 for the spread chance.
    /// </summary>
    public float SpreadMax { get; init; } = 0.5f;
    public float SpreadHighInstabilityMul { get; init; } = 1.5f;
    public int SpreadTensionBump { get; init; } = 5;
    public float ProliferationBaseChance { get; init; } = 0.1f;
    public float ProliferationCapacityTierScale { get; init; } = 0.5f;
    public float ProliferationGeoTensionBump { get; init; } = 10f;
    public bool LanchesterEnabled { get; init; } = true;
    public float LanchesterBeta { get; init; } = 0.1f;
    /// <summary>
    /// A fraction: at most 0.3 of a force per round.
    /// </summary>
    public float LanchesterMaxLossPerRound { get; init; } = 0.3f;
    public float LanchesterGeoTensionPerPair { get; init; } = 1f;
    public float LanchesterCasualtiesPerPair { get; init; } = 2000f;

    // ── Weapon use ──
    public float WeaponUseBaseChanceUnstablePeace { get; init; } = 0.1f;
    public float WeaponUseBaseChanceOpenConflict { get; init; } = 0.3f;
    public float WeaponUseBaseChanceCrisis { get; init; } = 0.5f;
    public float WeaponUseBaseChanceWar { get; init; } = 0.7f;
    public float WeaponUseMaxChance { get; init; } = 0.9f;
    public float WeaponUseDeterrenceWeight { get; init; } = 0.5f;
    public float WeaponUseDeterrencePowerWeight { get; init; } = 0.6f;
    public float WeaponUseTensionWeight { get; init; } = 0.5f;
    public float WeaponUseAidCoverProtectionMul { get; init; } = 0.3f;
    public float WeaponUseConsequenceWeight { get; init; } = 1f;
    public float WeaponUseWmdGateChanceNormal { get; init; } = 0.02f;
    /// <summary>
    /// Matches Balance's paired Normal and Elevated tier weights, where WMD weight goes from 0.02
    /// to 0.06.
    /// </summary>
    public float WeaponUseWmdGateChanceElevated { get; init; } = 0.1f;
    public float MadMutualDeterrenceMul { get; init; } = 0.3f;
    /// <summary>
    /// Compared against CountryState.PopulationM values; the density factor is bounded to 0.3
    /// through 3.
    /// </summary>
    public float WeaponUseDensityReferencePopM { get; init; } = 50f;
    public float WeaponUseDensityFactorMin { get; init; } = 0.3f;
    public float WeaponUseDensityFactorMax { get; init; } = 3f;
    /// <summary>
    /// At PopulationM 50 this fraction is 0.5 in the same unit.
    /// </summary>
    public float WeaponUseMaxPopulationFractionPerStrike { get; init; } = 0.01f;
    public float AirDefenseSingleShotPk { get; init; } = 0.6f;
    public float AirDefensePkWmdMul { get; init; } = 0.5f;
    public float AirDefenseInterceptEffectiveness { get; init; } = 0.7f;
    public bool AirDefenseConsumable { get; init; } = true;
    public float CivilianCostCasualtyTarget { get; init; } = 500_000f;
    /// <summary>
    /// The suffixes Tier0 to Tier3 match Balance.WeaponTier's 0 (light) to 3 (WMD), with a jump
    /// from 2 to 15 at tier 3.
    /// </summary>
    public float WeaponUseGeoBumpTier0 { get; init; } = 0.5f;
    public float WeaponUseGeoBumpTier1 { get; init; } = 1f;
    public float WeaponUseGeoBumpTier2 { get; init; } = 2f;
    public float WeaponUseGeoBumpTier3 { get; init; } = 15f;
    public float WeaponUseInstabilityBumpTier0 { get; init; } = 0.5f;
    public float WeaponUseInstabilityBumpTier1 { get; init; } = 1f;
    public float WeaponUseInstabilityBumpTier2 { get; init; } = 2f;
    public float WeaponUseInstabilityBumpTier3 { get; init; } = 15f;
    /// <summary>
    /// Units per use are integers by category; Logistics has no entry here or in the lethality and
    /// casualty tables.
    /// </summary>
    public int WeaponUseQtySmallArms { get; init; } = 5;
    public int WeaponUseQtyVehicles { get; init; } = 2;
    public int WeaponUseQtyClassIIDrones { get; init; } = 4;
    public int WeaponUseQtyCombatHelicopters { get; init; } = 1;
    public int WeaponUseQtyFighterJets { get; init; } = 1;
    public int WeaponUseQtyClassIVDrones { get; init; } = 2;
    public int WeaponUseQtyClassVDrones { get; init; } = 1;
    public int WeaponUseQtyCruiseMissiles { get; init; } = 2;
    public int WeaponUseQtyIcbmComponents { get; init; } = 1;
    public int WeaponUseQtyNuclearWarhead { get; init; } = 1;
    public int WeaponUseQtyFissileMaterials { get; init; } = 1;
    public float WeaponLethalitySmallArms { get; init; } = 0.002f;
    public float WeaponLethalityVehicles { get; init; } = 0.004f;
    public float WeaponLethalityClassIIDrones { get; init; } = 0.003f;
    public float WeaponLethalityCombatHelicopters { get; init; } = 0.008f;
    public float WeaponLethalityFighterJets { get; init; } = 0.012f;
    public float WeaponLethalityClassIVDrones { get; init; } = 0.005f;
    public float WeaponLethalityClassVDrones { get; init; } = 0.01f;
    public float WeaponLethalityCruiseMissiles { get; init; } = 0.01f;
    public float WeaponLethalityIcbmComponents { get; init; } = 0.01f;
    public float WeaponLethalityNuclearWarhead { get; init; } = 0.3f;
    public float WeaponLethalityFissileMaterials { get; init; } = 0.02f;
    /// <summary>
    /// Nuclear warheads at 200,000 are far above every other category, the next highest being
    /// fighter jets at 300.
    /// </summary>
    public float CasualtyRateSmallArms { get; init; } = 20f;
    public float CasualtyRateVehicles { get; init; } = 60f;
    public float CasualtyRateClassIIDrones { get; init; } = 30f;
    public float CasualtyRateCombatHelicopters { get; init; } = 150f;
    public float CasualtyRateFighterJets { get; init; } = 300f;
    public float CasualtyRateClassIVDrones { get; init; } = 80f;
    public float CasualtyRateClassVDrones { get; init; } = 200f;
    public float CasualtyRateCruiseMissiles { get; init; } = 250f;
    public float CasualtyRateIcbmComponents { get; init; } = 100f;
    public float CasualtyRateNuclearWarhead { get; init; } = 200_000f;
    public float CasualtyRateFissileMaterials { get; init; } = 500f;
}
