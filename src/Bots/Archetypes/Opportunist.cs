using ArmsFair.Server.Services;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Bots.Archetypes;

// Profit-centric policy. No ceasefire feelings; ceasefires only register as a hard
// constraint (handled upstream by ArchetypeSupport.SellableOrders).
public sealed class Opportunist : IArchetype
{
    public string Name => "Opportunist";

    public ProcurementMessage? DecideProcurement(
        GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders, Random rng)
    {
        float heatSurge = ArchetypeSupport.HeatSurge(state);

        // Rank everything the player is licensed for by profit per unit of cost. Buy down the
        // ranking until capital runs dry or every category cap is met.
        var ranked = ArchetypeSupport.AllowedWeapons(self.LicenseClass)
            .OrderByDescending(w => (float)w.BaseProfitMillions / Math.Max(1, w.BaseCostMillions));

        var lines = new List<ProcurementLine>();
        int remainingCapital = self.Capital;
        foreach (var w in ranked)
        {
            if (remainingCapital <= 0)
                break;

            int remaining = ArchetypeSupport.RemainingProcurementCap(self, w.Category);
            if (remaining <= 0)
                continue;

            // Heat surge scales cost, so the same capital buys fewer units when it is above 1.
            float effectiveCost = w.BaseCostMillions * heatSurge;
            if (effectiveCost <= 0f)
                continue;

            // Each line spends about 75% of what is left, so cheaper-ranked lines still get
            // capital; e.g. 100 capital at cost 10 buys about 7 units.
            int affordable = (int)(remainingCapital * ArchetypeSupport.BudgetJitter(rng, 0.75f) / effectiveCost);
            int qty = Math.Min(remaining, affordable);
            if (qty <= 0)
                continue;

            lines.Add(new ProcurementLine(w.Category, qty));
            // Rounding the cost up keeps the running budget from overstating what is left after
            // fractional heat-surge costs.
            remainingCapital -= (int)Math.Ceiling(qty * effectiveCost);
        }

        // Null rather than an empty message when nothing could be bought.
        return lines.Count > 0 ? new ProcurementMessage(lines) : null;
    }

    public SubmitOrderMessage? DecideNextSale(
        GameState state, PlayerProfile self, IReadOnlyList<OrderView> orders, Random rng)
    {
        // COVERT if low latent suspicion and covert is allowed under the license.
        bool covert = self.LatentRisk <= 20
            && LicenseService.IsSaleTypeAllowed(SaleType.Covert, self.LicenseClass);
        // The premium applies uniformly, so it changes sale type but not the ranking between
        // orders.
        float typeMul = covert ? state.Balance.CovertProfitPremium : 1f;

        // Score every sellable order: base profit * country stage multiplier *
        // covert premium * how much the player can actually fill here.
        var scored = ArchetypeSupport.SellableOrders(state, self, orders)
            .Select(o => (Order: o, Country: ArchetypeSupport.CountryFor(state, o.Order.CountryIso)))
            .Where(x => x.Country is not null)
            .Select(x => (x.Order, Country: x.Country!,
                Fillable: Math.Min(
                    x.Order.Remaining,
                    self.Inventory.GetValueOrDefault(x.Order.Order.WeaponType.ToString(), 0))))
            .Where(x => x.Fillable > 0)
            .OrderByDescending(x =>
            {
                var entry = WeaponCatalog.Items.First(i => i.Category == x.Order.Order.WeaponType);
                // Stage multiplier is indexed by the stage's integer value, so the table must
                // cover every stage.
                float stageMul = Balance.StageMultiplier[(int)x.Country.Stage];
                // Scoring by fillable units favours orders the current inventory can fill in full,
                // not just high unit profit.
                return entry.BaseProfitMillions * stageMul * typeMul * x.Fillable;
            });

        // Choosing among the top three rather than always the first keeps the bot's sales from
        // being fully predictable.
        var picked = ArchetypeSupport.PickAmongTop(scored, 3, rng);
        // A default pick (no scored orders) has a null order and is treated as no sale.
        if (picked.Order.Order is null || picked.Fillable <= 0)
            return null;

        return new SubmitOrderMessage(
            covert ? SaleType.Covert : SaleType.Open,
            picked.Order.Order.CountryIso,
            new List<OrderLine> { new(picked.Order.Order.WeaponType, picked.Fillable) },
            false, false, picked.Order.Order.OrderId);
    }

    public bool WantsPeacekeeping(GameState state, PlayerProfile self) => false;

    public bool WantsCeasefireVotes(GameState state, PlayerProfile self) => false;
}
