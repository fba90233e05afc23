using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;

namespace ArmsFair.Server.Services;

// Server-side mutations on behalf of a connected player: procurement purchases and sales-order
// submission. Each returns a rejection reason instead of throwing.
public class PlayerActionService
{
    private readonly GameStateService gameState;
    private readonly EventFeedService eventFeed;

    public PlayerActionService(GameStateService gameStateService, EventFeedService eventFeed)
    {
        gameState = gameStateService;
        this.eventFeed = eventFeed;
    }

    // Buys weapons during the Procurement phase, paying from capital now.
    public (bool Ok, GameState State, string? Error, string? Message) TrySubmitProcurement(string gameId, GameState state, string playerId, ProcurementMessage msg)
    {
        if (state.Phase != GamePhase.Procurement)
        {
            return (false, state, "WRONG_PHASE", "Procurement can only be submitted during the Procurement phase.");
        }

        // Heated markets get pricier.
        float marketMultiplier = state.Tracks.MarketHeat >= state.Balance.MarketHeatInflationThresh ? state.Balance.MarketHeatProcurementSurge : 1f;
        // Cost is rounded up to whole millions after the heat multiplier. For example, 3 units at
        // 10M with MarketHeat at 70 or more gives 30 × 1.25 = 37.5, which is charged as 38.
        int totalCostM = (int)Math.Ceiling(msg.Lines.Sum(l => WeaponCatalog.Items.First(i => i.Category == l.Category).BaseCostMillions * l.Quantity) * marketMultiplier);

        var player = state.Players.FirstOrDefault(p => p.Id == playerId);
        if (player == null)
        {
            return (false, state, "PLAYER_NOT_FOUND", "Player not in game.");
        }

        foreach (var line in msg.Lines)
        {
            if (line.Quantity < 0)
            {
                return (false, state, "INVALID_QUANTITY", $"{line.Category}: quantity cannot be negative.");
            }

            if (!LicenseService.IsWeaponAllowed(line.Category, player.LicenseClass))
            {
                return (false, state, "LICENSE_REQUIRED", $"{line.Category} requires a higher export license class (Class {Balance.WeaponLicenseRequired[(int)line.Category] + 1} needed).");
            }

            int cap = Balance.GetProcurementCap(line.Category, player.LicenseClass);
            int alreadyBought = player.ProcuredThisRound.GetValueOrDefault(line.Category.ToString(), 0);
            // The cap is per round and per category, so only the room left this round may be
            // bought, by all of the message's lines of that category together. With a cap of 5 and
            // 3 already bought, a line of 3 is rejected and a line of 2 passes.
            if (msg.Lines.Where(l => l.Category == line.Category).Sum(l => l.Quantity) > cap - alreadyBought)
            {
                return (false, state, "PROCUREMENT_CAP_EXCEEDED", $"{line.Category}: max {cap} units per round at your current license (Class {player.LicenseClass + 1}). Already purchased {alreadyBought} this round.");
            }
        }

        // Capital is checked against the snapshot passed in here, and again on the live state below,
        // where another submission may already have spent it or the phase may have moved on.
        if (player.Capital < totalCostM)
        {
            return (false, state, "INSUFFICIENT_CAPITAL", "Not enough capital.");
        }

        // The mutation works on the live state and re-finds the player there, because the snapshot
        // may be stale. On success, state is replaced with the result. A false return means the
        // game no longer exists.
        (string Error, string Message)? liveRefusal = null;
        if (!gameState.Mutate(gameId, live =>
        {
            var updatedPlayer = live.Players.FirstOrDefault(p => p.Id == playerId);
            if (updatedPlayer == null)
            {
                return live;
            }

            if (live.Phase != GamePhase.Procurement)
            {
                liveRefusal = ("WRONG_PHASE", "Procurement can only be submitted during the Procurement phase.");
                return live;
            }

            if (updatedPlayer.Capital < totalCostM)
            {
                liveRefusal = ("INSUFFICIENT_CAPITAL", "Not enough capital.");
                return live;
            }

            // New dictionaries are built so the previous state's collections are never modified in
            // place; the player is then replaced through a `with` copy.
            var newProcured = new Dictionary<string, int>(updatedPlayer.ProcuredThisRound);
            var newInventory = new Dictionary<string, int>(updatedPlayer.Inventory);
            foreach (var line in msg.Lines)
            {
                string key = line.Category.ToString();
                newProcured[key] = newProcured.GetValueOrDefault(key) + line.Quantity;
                newInventory[key] = newInventory.GetValueOrDefault(key) + line.Quantity;
            }

            if (msg.Lines.Any(l => newProcured[l.Category.ToString()] > Balance.GetProcurementCap(l.Category, updatedPlayer.LicenseClass)))
            {
                liveRefusal = ("PROCUREMENT_CAP_EXCEEDED", "Another purchase this round has used up the per-round cap.");
                return live;
            }

            // Capital is debited by the total computed from the snapshot, using the same
            // multiplier that was validated.
            var updatedPlayerPost = updatedPlayer with { Capital = updatedPlayer.Capital - totalCostM, ProcuredThisRound = newProcured, Inventory = newInventory };
            return live with { Players = live.Players.Select(p => p.Id == playerId ? updatedPlayerPost : p).ToList() };
        }, out state, state))
        {
            return (false, state, "GAME_NOT_FOUND", "Game not found.");
        }

        if (liveRefusal is { } refusal)
        {
            return (false, state, refusal.Error, refusal.Message);
        }

        return (true, state, null, null);
    }

    // Validates and queues one order (with one or more lines) against the player's inventory and
    // license. Does not resolve the sale.
    public (bool Ok, GameState State, string? Error, string? Message) TrySubmitOrder(string gameId, GameState state, string playerId, string pendingActionKey, SubmitOrderMessage msg, Random? rng = null)
    {
        rng ??= Random.Shared;

        if (state.Phase != GamePhase.Sales)
        {
            return (false, state, "WRONG_PHASE", "Orders can only be submitted during the Sales phase.");
        }

        if (msg.Weapons == null || msg.Weapons.Count == 0)
        {
            return (false, state, "EMPTY_ORDER", "No weapons in order.");
        }

        var player = state.Players.FirstOrDefault(p => p.Id == playerId);
        if (player == null)
        {
            return (false, state, "PLAYER_NOT_FOUND", "Player not found.");
        }

        if (player.ScandalRoundsRemaining > 0)
        {
            return (false, state, "SCANDAL_SUSPENDED", "Your operations are suspended this round due to a public scandal.");
        }

        // A Gray Channel shipment; while sanctioned it is the only legal route.
        bool isGrayChannel = msg.SaleType == SaleType.GrayChannel;
        // Sanctions leave exactly one legal route. Any sale type other than GrayChannel is refused
        // while SanctionsRoundsRemaining is above zero.
        if (player.SanctionsRoundsRemaining > 0 && !isGrayChannel)
        {
            return (false, state, "SANCTIONS_SUSPENDED", "Your operations are sanctioned this round. Only Gray Channel deals can move.");
        }

        var activeCeasefire = CeasefireEngine.ActiveFor(state, msg.TargetCountry);
        // License class 4 and above may sell into a ceasefire. Such a sale can then break the
        // ceasefire inside the mutation below.
        if (activeCeasefire != null && player.LicenseClass < 4)
        {
            return (false, state, "CEASEFIRE_ACTIVE", "A ceasefire agreement protects this country. Sales are blocked.");
        }

        if (!LicenseService.IsSaleTypeAllowed(msg.SaleType, player.LicenseClass))
        {
            return (false, state, "LICENSE_REQUIRED", $"{msg.SaleType} sales require a higher export license class (Class {Balance.SaleTypeLicenseRequired[(int)msg.SaleType] + 1} needed).");
        }

        if (msg.IsDualSupply && !LicenseService.IsSaleTypeAllowed(SaleType.DualSupply, player.LicenseClass))
        {
            return (false, state, "LICENSE_REQUIRED", $"Dual Supply requires a higher export license class (Class {Balance.SaleTypeLicenseRequired[(int)SaleType.DualSupply] + 1} needed).");
        }

        if (msg.IsProxyRouted && !LicenseService.IsSaleTypeAllowed(SaleType.GrayChannel, player.LicenseClass))
        {
            return (false, state, "LICENSE_REQUIRED", $"Gray Channel routing requires a higher export license class (Class {Balance.SaleTypeLicenseRequired[(int)SaleType.GrayChannel] + 1} needed).");
        }

        if (msg.IsDualSupply)
        {
            if (msg.SaleType != SaleType.Covert)
            {
                return (false, state, "DUAL_SUPPLY_NOT_COVERT", "Dual Supply deals can only move through covert channels.");
            }
        }
        else if (!string.IsNullOrEmpty(msg.TargetCountry))
        {
            // A one-sided regular sale (not Dual Supply) arming one side of a live conflict, while
            // recently having supplied the other side. Arming both sides requires Dual Supply.
            int cooldown = state.Balance.DualSupplyCooldownRounds > 0 ? state.Balance.DualSupplyCooldownRounds : 3;
            var orders = gameState.GetActiveOrders(gameId);
            foreach (var (suppliedIso, lastRound) in player.RecentSupply)
            {
                // With a cooldown of 3, supplying the opposing side in round 5 blocks this sale in
                // rounds 5 to 7 and allows it from round 8 (8 − 5 = 3, which is not below 3).
                if (state.Round - lastRound < cooldown
                    && ConflictSides.AreOpposed(state, msg.TargetCountry, suppliedIso, orders))
                {
                    string suppliedName = state.Countries.FirstOrDefault(c => c.Iso == suppliedIso)?.Name ?? suppliedIso;
                    return (false, state, "DUAL_SUPPLY_BLOCKED", $"You recently armed {suppliedName}, the other side of this conflict. Only a covert Dual Supply deal can arm both sides.");
                }
            }
        }

        foreach (var weapon in msg.Weapons.Where(w => w.Quantity > 0))
        {
            if (!LicenseService.IsWeaponAllowed(weapon.Category, player.LicenseClass))
            {
                return (false, state, "LICENSE_REQUIRED", $"{weapon.Category} requires a higher export license class (Class {Balance.WeaponLicenseRequired[(int)weapon.Category] + 1} needed).");
            }
        }

        // An order bound to a live contract claims it for this player and fills it with the lines of
        // the contract's weapon type, up to what the contract still takes. If less is taken than
        // submitted, the matching lines are trimmed by the excess.
        var submittedLines = msg.Weapons;
        // What this order claims and fills is handed back if it is refused after that, so a
        // refused order leaves the contract as it found it.
        int takenFromContract = 0;
        (string? OwnerId, int ClaimedRound)? priorClaim = null;
        (bool, GameState, string?, string?) Refuse(string error, string message)
        {
            if (priorClaim is { } prior)
            {
                gameState.ReleaseOrder(gameId, msg.OrderId!, takenFromContract, prior.OwnerId, prior.ClaimedRound);
            }
            return (false, state, error, message);
        }
        // An OrderId that matches no active order is ignored, and the lines go through as an
        // ordinary sale.
        if (!string.IsNullOrEmpty(msg.OrderId))
        {
            var order = gameState.GetActiveOrders(gameId).FirstOrDefault(o => o.OrderId == msg.OrderId);
            if (order != null)
            {
                int submittedQty = msg.Weapons.Where(w => w.Category == order.WeaponType).Sum(w => w.Quantity);
                if (submittedQty > 0)
                {
                    // The claim comes before the fill, so a player locked out of the contract
                    // fills nothing.
                    priorClaim = gameState.GetOrderOwner(gameId, msg.OrderId);
                    var (claimed, claimDenied) = gameState.TryClaimOrder(gameId, msg.OrderId, playerId, state.Round, 3);
                    if (!claimed)
                    {
                        return (false, state, "ORDER_LOCKED", "This contract is locked to the contractor who filled it first. It reopens if still unfilled after a few rounds.");
                    }

                    // The fill is committed to the contract here, before the inventory and
                    // action-cap checks below; a later refusal hands it back.
                    var (takenQty, fillDenied) = gameState.TryFillOrder(gameId, msg.OrderId, submittedQty);
                    takenFromContract = takenQty;
                    if (takenQty == 0)
                    {
                        return Refuse("ORDER_FILLED", "This order has already been completely filled.");
                    }

                    if (takenQty < submittedQty)
                    {
                        // Short-filled: scale the matching lines down to what the contract still had.
                        int remainingToAssign = submittedQty - takenQty;
                        var adjustedLines = new List<OrderLine>();
                        foreach (var line in msg.Weapons)
                        {
                            if (line.Category == order.WeaponType && remainingToAssign > 0)
                            {
                                int take = Math.Min(remainingToAssign, line.Quantity);
                                remainingToAssign -= take;
                                int leftover = line.Quantity - take;
                                if (leftover > 0)
                                {
                                    adjustedLines.Add(line with { Quantity = leftover });
                                }
                            }
                            else
                            {
                                adjustedLines.Add(line);
                            }
                        }
                        submittedLines = adjustedLines;
                    }
                }
            }
        }

        // This catches orders whose lines are all zero or negative, and orders trimmed down to
        // nothing.
        if (submittedLines.Count(w => w.Quantity > 0) == 0)
        {
            return (false, state, "ORDER_FILLED", "This order has already been completely filled.");
        }

        // Sum requested stock per category for the whole order, then check it against inventory.
        var requestedByCategory = submittedLines
            .Where(w => w.Quantity > 0)
            .GroupBy(w => w.Category)
            .ToDictionary(g => g.Key, g => g.Sum(w => w.Quantity));

        foreach (var (category, requestedTotal) in requestedByCategory)
        {
            int available = player.Inventory.GetValueOrDefault(category.ToString(), 0);
            if (requestedTotal > available)
            {
                return Refuse("INSUFFICIENT_INVENTORY", $"{category}: you only have {available} in stock, cannot sell {requestedTotal}.");
            }
        }

        // Each remaining line counts as one sale action against the per-round cap of the
        // player's license class.
        int actionCount = submittedLines.Count(w => w.Quantity > 0);

        // The cap table is indexed directly by license class.
        int maxActionsNow = Balance.MaxSaleActionsPerRound[player.LicenseClass];
        // Pending actions already queued by this player this round count toward the same cap.
        int alreadySubmitted = gameState.CountPendingActionsForPlayer(playerId);
        if (alreadySubmitted + actionCount > maxActionsNow)
        {
            return Refuse("SALE_ACTION_CAP_EXCEEDED", $"Max {maxActionsNow} sale actions per round at your current license class (Class {player.LicenseClass + 1}). You have {alreadySubmitted} submitted this round.");
        }

        (string Error, string Message)? liveRefusal = null;
        if (!gameState.Mutate(gameId, live =>
        {
            var updatedPlayer = live.Players.FirstOrDefault(p => p.Id == playerId);
            if (updatedPlayer == null)
            {
                return live;
            }

            // The phase timer may have ended Sales since the snapshot was taken.
            if (live.Phase != GamePhase.Sales)
            {
                liveRefusal = ("WRONG_PHASE", "Orders can only be submitted during the Sales phase.");
                return live;
            }

            var newInventory = new Dictionary<string, int>(updatedPlayer.Inventory);
            foreach (var (category, requestedTotal) in requestedByCategory)
            {
                string key = category.ToString();
                // The totals validated against the snapshot are checked again against the live
                // stock, which another order may already have taken.
                if (newInventory.GetValueOrDefault(key) < requestedTotal)
                {
                    liveRefusal = ("INSUFFICIENT_INVENTORY", $"{key}: another order has already taken this stock.");
                    return live;
                }
                newInventory[key] = newInventory.GetValueOrDefault(key) - requestedTotal;
            }

            // Record this country as the player's most recent supplying target, for the Dual Supply cooldown.
            var newRecentSupply = new Dictionary<string, int>(updatedPlayer.RecentSupply);
            if (!string.IsNullOrEmpty(msg.TargetCountry))
            {
                // Only the latest round is kept per country. Supplying it again resets the
                // cooldown from the current round.
                newRecentSupply[msg.TargetCountry] = live.Round;
            }

            var updatedPlayerPost = updatedPlayer with { Inventory = newInventory, RecentSupply = newRecentSupply };
            var liveAfter = live with { Players = live.Players.Select(p => p.Id == playerId ? updatedPlayerPost : p).ToList() };

            // Only a sale that passed the ceasefire gate, which requires class 4 or above, reaches
            // this branch. The engine decides whether the ceasefire actually breaks.
            if (activeCeasefire != null)
            {
                var (afterCeasefireCheck, ceasefireEvent) = CeasefireEngine.TryBreak(liveAfter, playerId, msg.TargetCountry, liveAfter.Balance);
                liveAfter = afterCeasefireCheck;
                if (ceasefireEvent != null)
                {
                    gameState.AppendWorldEvent(gameId, ceasefireEvent);
                }
            }
            return liveAfter;
        }, out state, state))
        {
            return (false, state, "GAME_NOT_FOUND", "Game not found.");
        }

        if (liveRefusal is { } refusal)
        {
            return Refuse(refusal.Error, refusal.Message);
        }

        // Queue one pending action per weapon line.
        var actions = submittedLines.Where(w => w.Quantity > 0).Select(w => new PlayerAction
        {
            PlayerId = playerId,
            SaleType = msg.SaleType,
            TargetCountry = msg.TargetCountry,
            WeaponCategory = w.Category,
            IsDualSupply = msg.IsDualSupply,
            IsProxyRouted = msg.IsProxyRouted,
            Quantity = Math.Max(1, w.Quantity),
            OrderId = msg.OrderId
        }).ToList();

        gameState.AddPendingActions(pendingActionKey, actions);

        // Publish live-sale visibility for legitimate and dual-supply sales.
        if (msg.SaleType == SaleType.Open || msg.SaleType == SaleType.DualSupply)
        {
            // The company name is preferred, with the display name of the username as the
            // fallback, and the result is uppercased for the feed.
            string supplierCompany = (player.CompanyName ?? NameUtil.DisplayName(player.Username)).ToUpperInvariant();
            // The target falls back from the country name to the ISO code, and then to "?" when no
            // target was given.
            string targetCountry = state.Countries.FirstOrDefault(c => c.Iso == msg.TargetCountry)?.Name ?? msg.TargetCountry ?? "?";
            var armsList = actions.Where(a => a.WeaponCategory != null)
                .Select(a => {
                    string wname = WeaponCatalog.Items.FirstOrDefault(i => i.Category == a.WeaponCategory!.Value)?.DisplayName ?? "ARMS";
                    return $"{a.Quantity}x {wname}";
                }).ToList();
            // If no action has a category, the feed shows only the total unit count.
            string armsText = armsList.Count > 0 ? string.Join(", ", armsList) : $"{actions.Sum(a => a.Quantity)}x ARMS";
            eventFeed.Publish(gameId, "open_sale", $"OPEN SALE: {supplierCompany} ships {armsText} to {targetCountry}", playerId, msg.TargetCountry);
        }

        // Gray Channel and Dual Supply shipments can be exposed, which penalises the seller and
        // shifts the world tracks.
        string? exposedOperation = null;
        // At most one exposure applies per order. Dual Supply is rolled only when the Gray Channel
        // roll did not already expose the sale.
        if (isGrayChannel && CovertExposure.Roll(CovertExposure.GrayChannelChance(state.Balance), rng))
        {
            exposedOperation = "gray channel";
        }
        else if (msg.IsDualSupply && CovertExposure.Roll(CovertExposure.DualSupplyChance(state.Balance), rng))
        {
            exposedOperation = "dual supply";
        }

        // Exposure is applied as a second mutation on the live state, after the sale is already
        // queued. If this mutation fails, the earlier state is kept and the order still succeeds.
        if (exposedOperation != null && gameState.Mutate(gameId, live =>
        {
            var sellerRaw = live.Players.FirstOrDefault(p => p.Id == playerId);
            if (sellerRaw == null)
            {
                return live;
            }
            // The penalty updates both the seller and the world tracks. The event is appended as
            // part of the same mutation.
            var (exposedPlayer, exposedTracks, exposedEvent) = CovertExposure.ApplyExposurePenalty(sellerRaw, live.Tracks, live.Balance, exposedOperation);
            gameState.AppendWorldEvent(gameId, exposedEvent);
            return live with
            {
                Players = live.Players.Select(p => p.Id == playerId ? exposedPlayer : p).ToList(),
                Tracks = exposedTracks
            };
        }, out GameState liveAfterExposure, state))
        {
            state = liveAfterExposure;
        }

        return (true, state, null, null);
    }
}
