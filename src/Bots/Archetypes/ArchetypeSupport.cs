using ArmsFair.Server.Services;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;

namespace ArmsFair.Server.Bots.Archetypes;

/// <summary>
/// Shared scoring/selection utilities for the bot archetypes.
/// </summary>
public static class ArchetypeSupport
{
    /// <summary>
    /// At or above the threshold every unit cost is multiplied by the surge factor. Below it, the
    /// factor is 1.
    /// </summary>
    public static float HeatSurge(GameState state) =>
        state.Tracks.MarketHeat >= state.Balance.MarketHeatInflationThresh
            ? state.Balance.MarketHeatProcurementSurge
            : 1f;

    public static IEnumerable<WeaponEntry> AllowedWeapons(int licenseClass) =>
        WeaponCatalog.Items.Where(i => LicenseService.IsWeaponAllowed(i.Category, licenseClass));

    /// <summary>
    /// This goes negative if more was procured than the cap, and callers treat anything at or below
    /// zero as no room.
    /// </summary>
    public static int RemainingProcurementCap(PlayerProfile self, WeaponCategory category) =>
        Balance.GetProcurementCap(category, self.LicenseClass)
        - self.ProcuredThisRound.GetValueOrDefault(category.ToString(), 0);

    /// <summary>Orders this player can actually sell: still demanding units, its licensing allows the category,
    /// it holds the category in inventory, and it isn't fulfilling someone else's commitment.</summary>
    public static IEnumerable<OrderView> SellableOrders(GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders)
    {
        // Ceasefire zones are read once, here. The returned query is lazy, so orders are filtered
        // when it is enumerated but against the ceasefires read now.
        var ceasefireIsos = CeasefireEngine.ActiveIsos(state);
        return orders.Where(o => o.Remaining > 0
                       && LicenseService.IsWeaponAllowed(o.Order.WeaponType, self.LicenseClass)
                       && self.Inventory.GetValueOrDefault(o.Order.WeaponType.ToString(), 0) > 0
                       && (o.Order.FilledByPlayerId is null || o.Order.FilledByPlayerId == self.Id)
                       && !ceasefireIsos.Contains(o.Order.CountryIso)); // ceasefire-zone countries are not legal targets
    }

    /// <summary>Aid-cover orders this player is positioned to fill — same legality gates as
    /// <see cref="SellableOrders"/> except inventory, restricted to the Aid Cover sale type.</summary>
    public static IEnumerable<OrderView> FillableAidCoverOrders(GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders)
    {
        var ceasefireIsos = CeasefireEngine.ActiveIsos(state);
        return orders.Where(o => o.Order.OrderSaleType == SaleType.AidCover
                       && o.Remaining > 0
                       && LicenseService.IsWeaponAllowed(o.Order.WeaponType, self.LicenseClass)
                       && (o.Order.FilledByPlayerId is null || o.Order.FilledByPlayerId == self.Id)
                       && !ceasefireIsos.Contains(o.Order.CountryIso)); // ceasefire-zone countries are not legal targets
    }

    /// <summary>
    /// Returns null when no country has this ISO code, and callers drop those.
    /// </summary>
    public static CountryState? CountryFor(GameState state, string iso) =>
        state.Countries.FirstOrDefault(c => c.Iso == iso);

    /// <summary>Picks a random country: tension-ranked, random among the top <paramref name="topK"/>,
    /// restricted to countries outside an active ceasefire zone.</summary>
    public static string? AnySellableCountryIso(GameState state, Random rng, int topK = 5)
    {
        var ceasefireIsos = CeasefireEngine.ActiveIsos(state);
        return PickAmongTop(
            state.Countries.Where(c => !ceasefireIsos.Contains(c.Iso)).OrderByDescending(c => c.Tension).Select(c => c.Iso),
            topK, rng);
    }

    /// <summary>Picks one of the top <paramref name="topK"/> items from an already ranked sequence.</summary>
    public static T? PickAmongTop<T>(IEnumerable<T> ranked, int topK, Random rng)
    {
        // Take keeps the caller's ranking, so only the first topK items can win, each with equal
        // chance. Empty input yields default.
        var pool = ranked.Take(topK).ToList();
        return pool.Count == 0 ? default : pool[rng.Next(pool.Count)];
    }

    /// <summary>[<paramref name="min"/>, 1] procurement budget fraction.</summary>
    public static float BudgetJitter(Random rng, float min = 0.75f) => min + (1f - min) * (float)rng.NextDouble();
}
