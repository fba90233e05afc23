using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;

namespace ArmsFair.Server.Simulation;

/// <summary>
/// How sales move the world tracks and a country's tension, the per-round GeoTension cap, and
/// the rounds' natural cooling. Pure functions.
/// </summary>
public static class TrackEngine
{
    public static float GeoTensionCap(BalanceConfig cfg) => cfg.GeoTensionCapPerRound;

    /// <summary>
    /// One sale's push on MarketHeat, Instability and GeoTension: units × (tier + 1), doubled for
    /// Dual Supply, halved for AidCover, capped per sale. PeaceBroker sales relieve the doom
    /// tracks instead. Returns the new tracks and the doom points the seller pushed.
    /// </summary>
    public static (WorldTracks Tracks, float DoomPushed) ApplySale(WorldTracks tracks, WeaponCategory weapon, int quantity,
        SaleType saleType, bool isDualSupply, int playerCount, BalanceConfig cfg)
    {
        float scale = Balance.PlayerCountTrackScale(playerCount, cfg.BaseInstabilityScale);
        if (saleType == SaleType.PeaceBroker)
        {
            float relief = cfg.PeaceBrokerTrackRelief * scale;
            return ((tracks with { Instability = tracks.Instability - relief, GeoTension = tracks.GeoTension - relief }).Clamp(), 0f);
        }

        float weight = quantity * (Balance.WeaponTier(weapon) + 1) * (isDualSupply ? 2f : 1f)
                       * (saleType == SaleType.AidCover ? 0.5f : 1f) * scale;
        float heat = MathF.Min(weight * cfg.SaleMarketHeatPerUnitTier, cfg.SaleTrackMaxPerSale);
        float instability = MathF.Min(weight * cfg.SaleInstabilityPerUnitTier, cfg.SaleTrackMaxPerSale);
        float geo = MathF.Min(weight * cfg.SaleGeoTensionPerUnitTier, cfg.SaleTrackMaxPerSale);
        var next = (tracks with
        {
            MarketHeat = tracks.MarketHeat + heat,
            Instability = tracks.Instability + instability,
            GeoTension = tracks.GeoTension + geo,
        }).Clamp();
        // Doom counts only what the tracks actually rose, so a pinned track adds nothing.
        return (next, (next.Instability - tracks.Instability + next.GeoTension - tracks.GeoTension) * cfg.DoomPerTrackPoint);
    }

    /// <summary>Tension a sale adds to its target: units × (tier + 1), capped; PeaceBroker lowers it.</summary>
    public static int CountryTensionDelta(WeaponCategory weapon, int quantity, SaleType saleType, BalanceConfig cfg) =>
        saleType == SaleType.PeaceBroker
            ? -cfg.SaleCountryTensionMax
            : Math.Min(quantity * (Balance.WeaponTier(weapon) + 1) * cfg.SaleCountryTensionPerUnitTier, cfg.SaleCountryTensionMax);

    /// <summary>The round's natural healing: Instability and GeoTension cool by a percentage, MarketHeat faster.</summary>
    public static WorldTracks Cool(WorldTracks tracks, BalanceConfig cfg) => (tracks with
    {
        MarketHeat = tracks.MarketHeat * (1f - cfg.MarketHeatCoolingPct),
        Instability = tracks.Instability * (1f - cfg.TrackCoolingPct),
        GeoTension = tracks.GeoTension * (1f - cfg.TrackCoolingPct),
    }).Clamp();
}
