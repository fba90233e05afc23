using ArmsFair.Shared;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Simulation;

/// <summary>An ending reached by the world. Type is one of: "world_peace", "doomsday".</summary>
public record EndingCondition(string Type);

/// <summary>
/// Checks the world for an ending at the end of each round. Doomsday is reached when the
/// seconds-to-midnight gauge drops below 0.5; world peace when every active player has voted
/// for it and EndgameMetrics.WorldPeacePercent reaches 100. Doomsday is checked first.
/// </summary>
public static class EndingChecker
{
    /// <summary>
    /// Returns an <see cref="EndingCondition"/> if an ending condition is met, otherwise null.
    /// </summary>
    /// <param name="state">The current game state.</param>
    /// <param name="worldPeaceVoters">Player IDs that have voted toward world peace this round.</param>
    public static EndingCondition? Check(GameState state, HashSet<string> worldPeaceVoters, BalanceConfig cfg)
    {
        // Doomsday outranks peace, so a world that meets both conditions ends in doomsday.
        if (EndgameMetrics.SecondsToMidnight(state.Tracks) < 0.5f) return new EndingCondition("doomsday");
        if (IsWorldPeace(state, worldPeaceVoters, cfg))            return new EndingCondition("world_peace");
        return null;
    }

    /// <summary>
    /// World peace: EndgameMetrics.WorldPeacePercent at 100 or more, AND every active player has
    /// voted toward world peace. An empty table never qualifies, and we gate on active players
    /// being a subset of voters so an eliminated player's stale vote neither counts toward nor
    /// blocks the win.
    /// </summary>
    private static bool IsWorldPeace(GameState state, HashSet<string> worldPeaceVoters, BalanceConfig cfg)
    {
        // Only active players must vote; votes from players who are not active are ignored.
        var livingIds = state.Players
            .Where(p => p.Status == "active")
            .Select(p => p.Id)
            .ToHashSet();

        // With no active players this returns false, since an empty set is a subset of any voter
        // set.
        if (livingIds.Count == 0) return false;
        // Extra voter ids outside the active set neither help nor block.
        if (!livingIds.IsSubsetOf(worldPeaceVoters)) return false;

        // The metric is only computed once the vote check has passed.
        return EndgameMetrics.WorldPeacePercent(state.Tracks, state.Players, cfg) >= 100f;
    }
}
