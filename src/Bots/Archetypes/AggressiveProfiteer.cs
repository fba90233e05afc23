/*
 * Decides a bot's buying and selling. Procurement spends capital greedily down the allowed
 * weapons, ordered by tier and then base profit. Selling picks at random among the three
 * best-ranked sellable orders and offers as many units as inventory and remaining demand allow.
 * Both methods return null when nothing qualifies.
 */
using ArmsFair.Server.Services;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Bots.Archetypes;

/// <summary>
/// Aggressive Profiteer: buys as much volume as capital allows each round, highest-tier weapons first,
/// even amid demand surges; sells to the most escalated, highest-tension buyers first.
/// </summary>
public sealed class AggressiveProfiteer : IArchetype
{
    public string Name => "AggressiveProfiteer";

    public ProcurementMessage? DecideProcurement(GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders, Random rng)
    {
        // Every unit cost is scaled by this. It stays 1 until market heat reaches the inflation
        // threshold, so buying continues during surges but yields fewer units.
        float surge = ArchetypeSupport.HeatSurge(state);
        var lines = new List<ProcurementLine>();
        // Kept locally, so each weapon can only spend what higher-ranked weapons left over;
        // self.Capital itself is not changed here.
        int remainingCapital = self.Capital;
        foreach (var weapon in ArchetypeSupport.AllowedWeapons(self.LicenseClass)
                     .OrderByDescending(w => Balance.WeaponTier(w.Category))
                     .ThenByDescending(w => w.BaseProfitMillions))
        {
            if (remainingCapital <= 0) break;
            int remainingCap = ArchetypeSupport.RemainingProcurementCap(self, weapon.Category);
            if (remainingCap <= 0) continue;

            float unitCost = weapon.BaseCostMillions * surge;
            if (unitCost <= 0) continue;
            // Each weapon gets 75–100% of the capital still left. For example, capital 100, jitter
            // 0.8 and unit cost 12 give (int)(80 / 12) = 6 units.
            int affordable = (int)(remainingCapital * ArchetypeSupport.BudgetJitter(rng) / unitCost);
            int purchase = Math.Min(remainingCap, affordable);
            if (purchase <= 0) continue;

            lines.Add(new ProcurementLine(weapon.Category, purchase));
            // Rounded up so the deduction never undercounts fractional surge prices: 7 units at
            // 12.3 remove 87, not 86.
            remainingCapital -= (int)Math.Ceiling(purchase * unitCost);
        }
        return lines.Count > 0 ? new ProcurementMessage(lines) : null;
    }

    public SubmitOrderMessage? DecideNextSale(GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders, Random rng)
    {
        bool covertAllowed = LicenseService.IsSaleTypeAllowed(SaleType.Covert, self.LicenseClass);
        // When the license allows covert sales, they are both submitted and ranked with the covert
        // profit premium; otherwise open sales rank with a neutral multiplier.
        float typeMul = covertAllowed ? state.Balance.CovertProfitPremium : 1f;
        // Sell as many units as inventory and the order's remaining demand allow.
        // Ranked by conflict stage, then tension, then weapon tier, then expected profit.
        var pick = ArchetypeSupport.PickAmongTop(
            ArchetypeSupport.SellableOrders(state, self, orders)
                .Select(o => (o, c: ArchetypeSupport.CountryFor(state, o.Order.CountryIso)))
                .Where(x => x.c is not null)
                .Select(x => (x.o, c: x.c!, qty: Math.Min(x.o.Remaining, self.Inventory.GetValueOrDefault(x.o.Order.WeaponType.ToString(), 0))))
                .Where(x => x.qty > 0)
                .OrderByDescending(x => x.c.Stage)
                .ThenByDescending(x => x.c.Tension)
                .ThenByDescending(x => Balance.WeaponTier(x.o.Order.WeaponType))
                .ThenByDescending(x => WeaponCatalog.Items.First(i => i.Category == x.o.Order.WeaponType).BaseProfitMillions
                                        * Balance.StageMultiplier[(int)x.c.Stage] * typeMul * x.qty),
            topK: 3, rng);
        // An empty pool yields a default tuple whose order is null, meaning no sale this turn.
        if (pick.o.Order is null || pick.qty <= 0) return null;

        return new SubmitOrderMessage(
            covertAllowed ? SaleType.Covert : SaleType.Open,
            pick.o.Order.CountryIso,
            new List<OrderLine> { new(pick.o.Order.WeaponType, pick.qty) },
            IsDualSupply: false,
            IsProxyRouted: false,
            OrderId: pick.o.Order.OrderId);
    }

    /// <summary>
    /// This archetype never volunteers for peacekeeping or ceasefire votes.
    /// </summary>
    public bool WantsPeacekeeping(GameState state, PlayerProfile self) => false;
    public bool WantsCeasefireVotes(GameState state, PlayerProfile self) => false;
}
