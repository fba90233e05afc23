using ArmsFair.Server.Services;
using ArmsFair.Shared.Models;

namespace ArmsFair.Server.Simulation;

/// <summary>
/// Tells whether two ISO-3 nations sit on opposite sides of a war, using
/// the static historical timeline, runtime ceasefires, a provided set of
/// CountryOrders, or wars derived from adjacency.
/// </summary>
public static class ConflictSides
{
    public static bool AreOpposed(
        GameState state,
        string isoA,
        string isoB,
        IEnumerable<CountryOrder>? orders = null,
        IReadOnlyDictionary<string, string[]>? adjacency = null)
    {
        // Empty, null or identical codes are never opposed, and none of the sources below are
        // consulted for them.
        if (string.IsNullOrEmpty(isoA) || string.IsNullOrEmpty(isoB) || isoA == isoB) return false;

        // 1. Static timeline from SeedService.
        foreach (var (aggressor, target, _) in SeedService.DirectedConflicts)
        {
            // Direction is ignored: either nation as aggressor counts.
            if ((aggressor == isoA && target == isoB) || (aggressor == isoB && target == isoA))
                return true;
        }

        // 2. Ceasefire agreements between the two.
        foreach (var c in state.Ceasefires)
        {
            // A ceasefire between the pair still counts as opposed here, in either direction.
            if ((c.AggressorIso == isoA && c.TargetIso == isoB) ||
                (c.AggressorIso == isoB && c.TargetIso == isoA))
                return true;
        }

        // 3. Explicit orders that mention the other as a target.
        if (orders is not null)
        {
            foreach (var o in orders)
            {
                // Orders without targets are skipped rather than throwing on Contains.
                if (o.TargetIsos is null) continue;
                if ((o.CountryIso == isoA && o.TargetIsos.Contains(isoB)) ||
                    (o.CountryIso == isoB && o.TargetIsos.Contains(isoA)))
                    return true;
            }
        }

        // 4. War pairs derived from adjacency.
        if (adjacency is not null)
        {
            // Pairs are only derived when adjacency is supplied, so callers passing null skip this
            // check entirely.
            var warPairs = CeasefireEngine.DeriveAdjacentWarPairs(state, adjacency);
            foreach (var (a, b) in warPairs)
            {
                if ((a == isoA && b == isoB) || (a == isoB && b == isoA))
                    return true;
            }
        }

        // Reached only when none of the four sources links the pair.
        return false;
    }
}
