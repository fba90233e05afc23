using ArmsFair.Shared.Models;

namespace ArmsFair.Shared;

public static class EndgameMetrics
{
    /// <summary>100 minus the worst of Instability, CivilianCost and GeoTension.</summary>
    public static float SecondsToMidnight(WorldTracks tracks) =>
        100f - Math.Max(tracks.Instability, Math.Max(tracks.CivilianCost, tracks.GeoTension));

    /// <summary>
    /// Calm now (Instability and GeoTension at or under the calm threshold) times the table's
    /// PeaceContribution against its target; 100 only when both are complete.
    /// </summary>
    public static float WorldPeacePercent(WorldTracks tracks, IEnumerable<PlayerProfile> players, BalanceConfig cfg)
    {
        float worst = Math.Max(tracks.Instability, tracks.GeoTension);
        float calm = Math.Clamp((100f - worst) / (100f - cfg.WorldPeaceCalmThreshold), 0f, 1f);
        float invested = Math.Clamp(players.Sum(p => p.PeaceContribution) / Math.Max(1f, cfg.WorldPeaceContributionTarget), 0f, 1f);
        return 100f * calm * invested;
    }
}
