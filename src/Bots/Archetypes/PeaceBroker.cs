using ArmsFair.Server.Services;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Bots.Archetypes;

public sealed class PeaceBroker : IArchetype
{
    private const int FundingRunwayRounds = 3;

    public string Name => "PeaceBroker";

    public ProcurementMessage? DecideProcurement(
        GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders, Random rng)
    {
        float heatSurge = ArchetypeSupport.HeatSurge(state);
        int actionCap = Balance.MaxSaleActionsPerRound[self.LicenseClass];

        // 1) COVER: units needed to fill fillable peacekeeping orders, cheapest first, up to the action cap.
        var costByCat = ArchetypeSupport.AllowedWeapons(self.LicenseClass)
            .ToDictionary(w => w.Category, w => w.BaseCostMillions);

        var coverNeeds = new Dictionary<WeaponCategory, int>();
        int coverTotal = 0;
        foreach (var o in ArchetypeSupport.FillableAidCoverOrders(state, self, orders)
                     .OrderBy(o => costByCat.TryGetValue(o.Order.WeaponType, out var c) ? c : int.MaxValue))
        {
            // Each fillable order counts as one unit of need, and the total never exceeds the sale
            // actions allowed per round.
            if (coverTotal >= actionCap)
                break;
            coverNeeds[o.Order.WeaponType] = coverNeeds.GetValueOrDefault(o.Order.WeaponType) + 1;
            coverTotal++;
        }

        // 2) RESERVE: capital is held back for a light weapon before the cover buys below.
        int reserve = CoverBuyReserve(self, heatSurge);

        var lines = new List<ProcurementLine>();
        // Capital is floored at zero after the reserve so a bot poorer than one light weapon buys
        // nothing here.
        int remainingCapital = Math.Max(0, self.Capital - reserve);

        foreach (var (cat, needed) in coverNeeds.OrderBy(
            kv => costByCat.TryGetValue(kv.Key, out var c) ? c : int.MaxValue))
        {
            int onHand = self.Inventory.GetValueOrDefault(cat.ToString(), 0);
            int remaining = ArchetypeSupport.RemainingProcurementCap(self, cat);
            // Only the shortfall over stock on hand is bought, and never past the category
            // procurement cap.
            int qty = Math.Min(Math.Max(0, needed - onHand), remaining);
            if (qty <= 0)
                continue;

            float effectiveCost = (costByCat.TryGetValue(cat, out var bc) ? bc : 0) * heatSurge;
            int affordable = effectiveCost > 0f ? (int)(remainingCapital / effectiveCost) : 0;
            int buyQty = Math.Min(qty, affordable);
            if (buyQty <= 0)
                continue;

            lines.Add(new ProcurementLine(cat, buyQty));
            // Truncating here (unlike the ceiling used for the reserve) can leave the running
            // budget a fraction above the true spend.
            remainingCapital -= (int)(buyQty * effectiveCost);
        }

        // 3) INCOME: when the funding runway is threatened, buy stock for a profit delivery
        // with what remains above the light-weapon reserve.
        if (FundingThreatened(state, self))
        {
            var income = PickIncomeOrder(state, self, orders, rng, requireStock: false);
            if (income is { } iorder)
            {
                var cat = iorder.Order.WeaponType;
                // Units already queued in this message count as stock so the income buy does not
                // duplicate cover buys.
                int onHand = self.Inventory.GetValueOrDefault(cat.ToString(), 0)
                             + lines.Where(l => l.Category == cat).Sum(l => l.Quantity);
                // The cap is reduced by queued units because the remaining cap reflects only past
                // procurement.
                int remaining = ArchetypeSupport.RemainingProcurementCap(self, cat)
                                - lines.Where(l => l.Category == cat).Sum(l => l.Quantity);
                float effectiveCost = (costByCat.TryGetValue(cat, out var bc) ? bc : 0) * heatSurge;
                // Clamped at zero because on-hand stock can exceed what the order still needs.
                int qty = Math.Max(0, Math.Min(iorder.Remaining - onHand, remaining));
                int affordable = effectiveCost > 0f ? (int)(remainingCapital / effectiveCost) : 0;
                int buyQty = Math.Min(qty, affordable);
                if (buyQty > 0)
                {
                    lines.Add(new ProcurementLine(cat, buyQty));
                    remainingCapital -= (int)(buyQty * effectiveCost);
                }
            }
        }

        // 4) When nothing was bought above, fall back to a single cover buy.
        return lines.Count > 0 ? new ProcurementMessage(lines) : CoverProcurement(state, self, heatSurge, actionCap);
    }

    // Cheapest single LIGHT weapon the player is licensed for: the reserve that backs a cover buy.
    private static WeaponEntry? CheapestLightWeapon(PlayerProfile self) =>
        ArchetypeSupport.AllowedWeapons(self.LicenseClass)
            .Where(w => Balance.WeaponTier(w.Category) == 0)
            .OrderBy(w => w.BaseCostMillions)
            .FirstOrDefault();

    private static int CoverBuyReserve(PlayerProfile self, float heatSurge)
    {
        var light = CheapestLightWeapon(self);
        // Rounded up so the reserve always covers the surged price; e.g. cost 3 at surge 1.5
        // reserves 5.
        return light is null ? 0 : (int)MathF.Ceiling(light.BaseCostMillions * heatSurge);
    }

    // True when the peacekeeping upkeep for a round's actions plus one ceasefire vote would
    // exhaust capital within the runway.
    private static bool FundingThreatened(GameState state, PlayerProfile self)
    {
        // Upkeep is one round's peacekeeping actions at the current capital level.
        int upkeep = PeacekeepingEngine.Cost(state.Balance, self.Capital)
                     * PeacekeepingEngine.ActionsPerRound(self.LicenseClass);
        // A non-positive configured vote share falls back to 5% of capital.
        float pct = state.Balance.CeasefireVoteCapitalPctOfCapital > 0
            ? state.Balance.CeasefireVoteCapitalPctOfCapital : 0.05f;
        // At least 1 so a vote always costs something even with tiny capital.
        int vote = Math.Max(1, (int)(self.Capital * pct));
        // Threatened when capital cannot cover three rounds of upkeep plus a vote; e.g. upkeep 10
        // and vote 5 need 45.
        return self.Capital < (upkeep + vote) * FundingRunwayRounds;
    }

    // Picks an income order among non-funding light or logistics orders outside ceasefires.
    // With requireStock false the order need not be in stock yet.
    private static OrderView? PickIncomeOrder(
        GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders, Random rng, bool requireStock)
    {
        var ceasefireIsos = CeasefireEngine.ActiveIsos(state);
        var scored = orders
            .Where(o => o.Remaining > 0
                        && o.Order.OrderSaleType != SaleType.AidCover
                        && (o.Order.WeaponType == WeaponCategory.Logistics
                            || Balance.WeaponTier(o.Order.WeaponType) == 0)
                        && LicenseService.IsWeaponAllowed(o.Order.WeaponType, self.LicenseClass)
                        && (o.Order.FilledByPlayerId == null || o.Order.FilledByPlayerId == self.Id)
                        && !ceasefireIsos.Contains(o.Order.CountryIso)
                        && (!requireStock || self.Inventory.GetValueOrDefault(o.Order.WeaponType.ToString(), 0) > 0))
            .OrderByDescending(o => o.Order.WeaponType == WeaponCategory.Logistics) // logistics first…
            .ThenByDescending(o => o.Order.PricePerUnit * o.Remaining);             // …then profit

        var picked = ArchetypeSupport.PickAmongTop(scored, 3, rng);
        // A default pick from an empty ranking has a null order and maps to no order.
        return picked.Order is null ? null : picked;
    }

    // Fallback: buy the cheapest light weapon, up to the action cap and what capital affords.
    private static ProcurementMessage? CoverProcurement(
        GameState state, PlayerProfile self, float heatSurge, int actionCap)
    {
        var light = CheapestLightWeapon(self);
        if (light is null)
            return null;

        int remaining = ArchetypeSupport.RemainingProcurementCap(self, light.Category);
        if (remaining <= 0)
            return null;

        float effectiveCost = light.BaseCostMillions * heatSurge;
        int affordable = effectiveCost > 0f ? (int)(self.Capital / effectiveCost) : 0;
        // Quantity is bounded by the category cap, the per-round action cap and affordable units,
        // whichever is smallest.
        int qty = Math.Min(Math.Min(remaining, actionCap), affordable);
        if (qty <= 0)
            return null;

        return new ProcurementMessage(new List<ProcurementLine> { new(light.Category, qty) });
    }

    public SubmitOrderMessage? DecideNextSale(
        GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders, Random rng)
    {
        // Largest fulfillable funding order first.
        var chosen = ArchetypeSupport.SellableOrders(state, self, orders)
            .Where(o => o.Order.OrderSaleType == SaleType.AidCover)
            .OrderByDescending(o => o.Remaining);

        var pick = ArchetypeSupport.PickAmongTop(chosen, 3, rng);
        if (pick.Order is not null)
        {
            int qty = Math.Min(pick.Remaining,
                self.Inventory.GetValueOrDefault(pick.Order.WeaponType.ToString(), 0));
            // A funding order with no matching stock falls through to the income and fallback
            // paths.
            if (qty > 0)
                return new SubmitOrderMessage(
                    SaleType.AidCover, pick.Order.CountryIso,
                    new List<OrderLine> { new(pick.Order.WeaponType, qty) },
                    false, false, pick.Order.OrderId);
        }

        // Thin books: a non-ceasefire income order is better than an idle action. The pick
        // stays by order shape (logistics first, then profit) — not by score.
        if (FundingThreatened(state, self))
        {
            var income = PickIncomeOrder(state, self, orders, rng, requireStock: true);
            if (income is { } o)
            {
                int qty = Math.Min(o.Remaining,
                    self.Inventory.GetValueOrDefault(o.Order.WeaponType.ToString(), 0));
                // No sale when the picked order's stock is zero, even if other eligible orders
                // have stock.
                if (qty > 0)
                    return new SubmitOrderMessage(
                        SaleType.Open, o.Order.CountryIso,
                        new List<OrderLine> { new(o.Order.WeaponType, qty) },
                        false, false, o.Order.OrderId);
            }
        }

        // Fallback (no fulfillable funding order anywhere): any inventory still covers via PeaceBroker.
        var stock = self.Inventory.Where(kv => kv.Value > 0);
        if (!stock.Any())
            return null;
        // Inventory keys are weapon category names; a key that does not parse yields no sale.
        if (!Enum.TryParse<WeaponCategory>(stock.First().Key, out var cat))
            return null;
        string? iso = ArchetypeSupport.AnySellableCountryIso(state, rng, 5);
        // A single unit is sold with no target order, only to some sellable country found in up to
        // five tries.
        return iso is null ? null : new SubmitOrderMessage(
            SaleType.PeaceBroker, iso, new List<OrderLine> { new(cat, 1) }, false, false, null);
    }

    /// <summary>
    /// Always opts in, unlike Opportunist, so FundingThreatened budgets for this upkeep.
    /// </summary>
    public bool WantsPeacekeeping(GameState state, PlayerProfile self) => true;

    public bool WantsCeasefireVotes(GameState state, PlayerProfile self) => true;
}
