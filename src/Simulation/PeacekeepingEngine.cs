/*
 * Prices and resolves a player's peacekeeping investment. Invest checks the per-round action
 * allowance from ActionsPerRound and the price from Cost. It then lowers instability and
 * geo-tension, credits peace contribution, and may award a peace credit with the probability from
 * DropChance. Failures return the unchanged state with an error code; success returns a new state
 * with the player's record rebuilt.
 */
using System;
using System.Linq;
using ArmsFair.Shared;
using ArmsFair.Shared.Models;

namespace ArmsFair.Server.Simulation;

public static class PeacekeepingEngine
{
    public static int Cost(BalanceConfig cfg, int capital)
    {
        // Non-positive config values fall back to 10 and 5%. The price is the larger of the two.
        // Example: capital 300 gives max(10, 15) = 15.
        var flat = cfg.PeacekeepingCost > 0 ? cfg.PeacekeepingCost : 10;
        var pct = cfg.PeacekeepingCostPctOfCapital > 0 ? cfg.PeacekeepingCostPctOfCapital : 0.05f;
        return Math.Max(flat, (int)Math.Round(capital * pct));
    }

    public static int ActionsPerRound(int licenseClass)
    {
        var arr = Balance.PeacekeepingActionsPerClass;
        // An out-of-range license class is clamped to the first or last table entry rather than
        // throwing.
        return arr[Math.Clamp(licenseClass, 0, arr.Length - 1)];
    }

    /// <summary>Chance of dropping a peace credit per investment; scales up as the world becomes more dangerous.</summary>
    public static float DropChance(WorldTracks tracks, BalanceConfig cfg)
    {
        var min = cfg.PeaceCreditDropMinChance > 0f ? cfg.PeaceCreditDropMinChance : 0.2f;
        var max = cfg.PeaceCreditDropMaxChance > 0f ? cfg.PeaceCreditDropMaxChance : 0.9f;
        // Danger grows as seconds to midnight fall. Example: 40 seconds gives danger 0.6, so with
        // the defaults the chance is 0.2 + 0.7 × 0.6 = 0.62.
        var danger = (100f - EndgameMetrics.SecondsToMidnight(tracks)) / 100f;
        return Math.Clamp(min + (max - min) * danger, 0f, 1f);
    }

    public static (GameState NewState, int Cost, bool CreditDropped, string? Error) Invest(
        GameState state, string playerId, BalanceConfig cfg, Random rng)
    {
        var player = state.Players.FirstOrDefault(p => p.Id == playerId);
        if (player is null) return (state, 0, false, "PLAYER_NOT_FOUND");

        // A stale LastPeacekeepingRound means the counter belongs to an earlier round, so it
        // counts as zero.
        var usedThisRound = player.LastPeacekeepingRound == state.Round
            ? player.PeacekeepingActionsThisRound : 0;
        if (usedThisRound >= ActionsPerRound(player.LicenseClass))
            return (state, 0, false, "PEACEKEEPING_ALREADY_USED");

        var pkCost = Cost(cfg, player.Capital);
        // The price is returned even on failure so callers can report what was needed.
        if (player.Capital < pkCost)
            return (state, pkCost, false, "INSUFFICIENT_CAPITAL");

        var scale = Balance.PlayerCountTrackScale(state.Players.Count, cfg.BaseInstabilityScale);
        var newTracks = (state.Tracks with
        {
            Instability = state.Tracks.Instability - 2f * scale,
            GeoTension = state.Tracks.GeoTension - 1f * scale,
        }).Clamp();

        // The chance is taken from the tracks before this investment lowers them.
        var creditDropped = rng.NextDouble() < DropChance(state.Tracks, cfg);
        var peaceGain = 3f * scale;

        var updatedPlayers = state.Players.Select(p =>
            p.Id == playerId
                ? p with
                {
                    Capital = p.Capital - pkCost,
                    PeaceContribution = p.PeaceContribution + peaceGain,
                    LastPeacekeepingRound = state.Round,
                    PeacekeepingActionsThisRound = usedThisRound + 1,
                    PeacekeepingInvestmentsTotal = p.PeacekeepingInvestmentsTotal + 1,
                    PeaceCredits = p.PeaceCredits + (creditDropped ? 1 : 0),
                }
                : p).ToList();

        return (state with { Tracks = newTracks, Players = updatedPlayers }, pkCost, creditDropped, null);
    }
}
