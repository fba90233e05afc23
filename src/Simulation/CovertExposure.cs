using ArmsFair.Shared;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Simulation;

/// <summary>
/// Config accessors, roller and penalty helper for the covert operations exposure layer.
///
/// A covert operation may get traced to the originating syndicate. When that happens the caller
/// applies the penalty via <see cref="ApplyExposurePenalty"/>: a rep hit, a sanctions cycle
/// (SanctionsRoundsRemaining), and a civilian-cost bump on the world tracks.
///
/// Pure functions; all randomness flows through the caller-supplied Random.
/// </summary>
public static class CovertExposure
{
    /// <summary>Gray Channel exposure chance from cfg (0.45 when unset).</summary>
    public static float GrayChannelChance(BalanceConfig cfg) =>
        cfg.GrayChannelExposureChance > 0f ? cfg.GrayChannelExposureChance : 0.45f;

    /// <summary>Dual Supply exposure chance from cfg (0.5 when unset).</summary>
    public static float DualSupplyChance(BalanceConfig cfg) =>
        cfg.DualSupplyExposureChance > 0f ? cfg.DualSupplyExposureChance : 0.5f;

    /// <summary>
    /// Zero or negative values fall back to the defaults here too, so exposure always carries a
    /// penalty.
    /// </summary>
    private static int RepLoss(BalanceConfig cfg) =>
        cfg.CovertExposureRepLoss > 0 ? cfg.CovertExposureRepLoss : 10;

    private static float CivilianCost(BalanceConfig cfg) =>
        cfg.CovertExposureCivilianCost > 0f ? cfg.CovertExposureCivilianCost : 5f;

    /// <summary>
    /// At least one sanction round is always added per exposure.
    /// </summary>
    private static int SanctionRounds(BalanceConfig cfg) =>
        cfg.CovertScandalSkipRounds > 0 ? cfg.CovertScandalSkipRounds : 1;

    /// <summary>Single exposure roll. Returns true on exposure. No side effects: the caller applies the penalty.</summary>
    public static bool Roll(float exposureChance, Random rng) =>
        BlowbackEngine.IsTraced(exposureChance, rng);

    /// <summary>
    /// Apply the exposure penalty to a player:
    ///  - Reputation drops (clamped to 0..100).
    ///  - SanctionsRoundsRemaining grows by the configured number of rounds.
    ///  - DoomContribution and tracks.CivilianCost grow by the configured civilian cost (tracks clamped).
    /// </summary>
    /// <returns>Updated player, updated tracks, and the public event to broadcast.</returns>
    public static (PlayerProfile, WorldTracks, GameEvent) ApplyExposurePenalty(
        PlayerProfile player, WorldTracks tracks, BalanceConfig cfg, string operation)
    {
        // All three amounts are read up front so the event message shows exactly what was applied.
        int sanctionRounds = SanctionRounds(cfg);
        int repLoss        = RepLoss(cfg);
        float civilianCost = CivilianCost(cfg);

        // Sanction rounds add on rather than reset, so repeated exposures lengthen the sanctions.
        var updated = player with
        {
            Reputation = Math.Clamp(player.Reputation - repLoss, 0, 100),
            SanctionsRoundsRemaining = player.SanctionsRoundsRemaining + sanctionRounds,
            DoomContribution = player.DoomContribution + civilianCost
        };

        // Only the world track is clamped; the player's DoomContribution grows without a cap.
        var newTracks = (tracks with { CivilianCost = tracks.CivilianCost + civilianCost }).Clamp();

        // Prefers company name, then username, then id, and shows it upper-cased in the public
        // message.
        var playerName = (player.CompanyName ?? player.Username ?? player.Id).ToUpperInvariant();
        var evt = new GameEvent(
            Type: "covert_exposed",
            Message: $"COVERT OPERATION EXPOSED: {playerName} caught running a {operation} operation. " +
                     $"Reputation -{repLoss}, sanctioned {sanctionRounds} more round(s).",
            PlayerId: player.Id);

        return (updated, newTracks, evt);
    }
}
