/*
 * Procurement divides capital evenly across the license's allowed weapons in catalog order. It
 * buys each one with a randomly scaled share, limited by the per-round cap and by the capital
 * still left. Selling drops aggressive countries, then picks at random among the three orders with
 * the highest expected profit, always as an open sale.
 */
using ArmsFair.Server.Services;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Bots.Archetypes;

/// <summary>
/// Cautious Balanced: roughly equal spend per allowed weapon category; sells only to
/// non-aggressive buyers, ranked by expected profit.
/// </summary>
public sealed class CautiousBalanced : IArchetype
{
    public string Name => "CautiousBalanced";

    public ProcurementMessage? DecideProcurement(GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders, Random rng)
    {
        float surge = ArchetypeSupport.HeatSurge(state);
        var allowed = ArchetypeSupport.AllowedWeapons(self.LicenseClass).ToList();
        // With no allowed category there is nothing to buy, and returning here also avoids
        // dividing by zero below.
        if (allowed.Count == 0) return null;

        // The integer share is taken from total capital before any spending. For example, capital
        // 100 over 3 categories gives 33 each, leaving 1 unassigned.
        int perCategoryBudget = self.Capital / allowed.Count;
        int remainingCapital = self.Capital;
        var lines = new List<ProcurementLine>();
        foreach (var weapon in allowed)
        {
            int remainingCap = ArchetypeSupport.RemainingProcurementCap(self, weapon.Category);
            if (remainingCap <= 0) continue;

            float unitCost = weapon.BaseCostMillions * surge;
            if (unitCost <= 0) continue;
            // Each category spends 75–125% of its share, but never more than the capital still
            // left. For example, a share of 33 with factor 1.2 gives 39.6.
            float budget = Math.Min(remainingCapital, perCategoryBudget * (0.75f + 0.5f * (float)rng.NextDouble()));
            // The unit count is truncated: a budget of 39.6 at unit cost 10 buys 3, and the
            // per-round cap may lower that further.
            int purchase = Math.Min(remainingCap, (int)(budget / unitCost));
            if (purchase > 0)
            {
                lines.Add(new ProcurementLine(weapon.Category, purchase));
                // Rounded up, as the purchase is charged.
                remainingCapital -= (int)Math.Ceiling(purchase * unitCost);
            }
        }
        return lines.Count > 0 ? new ProcurementMessage(lines) : null;
    }

    public SubmitOrderMessage? DecideNextSale(GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders, Random rng)
    {
        // Expected profit is base profit times the stage multiplier times quantity, with no covert
        // premium because only open sales are submitted.
        var pick = ArchetypeSupport.PickAmongTop(
            ArchetypeSupport.SellableOrders(state, self, orders)
                .Select(o => (o, c: ArchetypeSupport.CountryFor(state, o.Order.CountryIso)))
                .Where(x => x.c is not null && !x.c!.IsAggressive)
                .Select(x => (x.o, c: x.c!, qty: Math.Min(x.o.Remaining, self.Inventory.GetValueOrDefault(x.o.Order.WeaponType.ToString(), 0))))
                .Where(x => x.qty > 0)
                .OrderByDescending(x => WeaponCatalog.Items.First(i => i.Category == x.o.Order.WeaponType).BaseProfitMillions
                                        * Balance.StageMultiplier[(int)x.c.Stage] * x.qty),
            topK: 3, rng);
        // This is null when no non-aggressive order can be sold from current inventory.
        if (pick.o.Order is null || pick.qty <= 0) return null;

        return new SubmitOrderMessage(SaleType.Open, pick.o.Order.CountryIso,
            new List<OrderLine> { new(pick.o.Order.WeaponType, pick.qty) },
            IsDualSupply: false, IsProxyRouted: false, OrderId: pick.o.Order.OrderId);
    }

    /// <summary>
    /// This archetype never joins peacekeeping or ceasefire votes.
    /// </summary>
    public bool WantsPeacekeeping(GameState state, PlayerProfile self) => false;
    public bool WantsCeasefireVotes(GameState state, PlayerProfile self) => false;
}
