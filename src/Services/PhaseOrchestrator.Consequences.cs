/*
 * Resolves a round once Sales closes and ends a finished game. RunConsequences takes the queued
 * player actions and passes one immutable GameState through the sales, weapon-use, attrition,
 * proliferation, spread, coup, ceasefire, cooling and bookkeeping steps in that order, each step
 * reading the previous step's result. It collects events, human-cost entries and stage changes
 * into a RoundReport, replaces the demand-order book and checks for an ending. AdvanceForGameAsync
 * runs it inside games.Mutate, sends the report and, when an ending comes back, calls
 * EndGameAsync. EndGameAsync broadcasts the rankings, then records the session and per-player
 * stats.
 */
using ArmsFair.Server.Data.Entities;
using ArmsFair.Server.Simulation;
using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;
using Microsoft.AspNetCore.SignalR;

namespace ArmsFair.Server.Services;

// The Consequences step at the end of Sales, and the game's end.
public partial class PhaseOrchestrator
{
    /// <summary>
    /// Resolves the round: queued sales, weapon use, attrition, proliferation, spread, coups,
    /// ceasefires, cooling and stages, bookkeeping and the next demand orders, then the ending
    /// check. Runs under the game's lock; returns the next round's Negotiation (or GameOver).
    /// </summary>
    internal GameState RunConsequences(string gameId, GameState state, Random rng, out RoundReport report, out EndingCondition? ending)
    {
        var cfg = state.Balance;
        var events = new List<GameEvent>();
        var humanCost = new List<HumanCostEvent>();
        var changes = new List<CountryChange>();
        var adjacency = SeedService.Adjacency;
        // Sanction and scandal rounds held before this step; only those count down at its end.
        var heldBefore = state.Players.ToDictionary(p => p.Id, p => (p.SanctionsRoundsRemaining, p.ScandalRoundsRemaining));

        // 1. Sales.
        var actions = games.DrainPendingActions(state.Players.Select(p => p.Id));
        // The phase is set to Consequences on the state that ResolveSales receives, so every later
        // step works on a Consequences-phase state until bookkeeping moves it to Negotiation.
        state = ResolveSales(gameId, state with { Phase = GamePhase.Consequences }, actions, rng, events);

        // 2. Weapons get used; deaths and doom go to the sellers.
        var strikes = WeaponUseEngine.Roll(state.Countries, state.Tracks, adjacency, actions, cfg, rng);
        // Strikes rolled from the post-sale map are resolved against the same countries and
        // tracks, and the deaths and doom credited per seller are folded into the players below.
        var used = WeaponUseEngine.Resolve(strikes, state.Countries, state.Tracks, cfg, rng, CityPopCatalog.Load());
        humanCost.AddRange(used.Events);
        state = state with
        {
            Countries = used.Countries,
            Tracks = used.Tracks,
            Players = state.Players.Select(p => p with
            {
                CivilianDeathsCaused = p.CivilianDeathsCaused + used.DeathsByPlayer.GetValueOrDefault(p.Id),
                DoomContribution = p.DoomContribution + used.DoomByPlayer.GetValueOrDefault(p.Id),
            }).ToList(),
        };

        // 3–4. Attrition between warring neighbours, then proliferation.
        var war = LanchesterEngine.Apply(state.Countries, state.Tracks, adjacency, cfg);
        // Proliferation starts from the attrition result rather than from state, so it sees the
        // casualties and tracks that Lanchester just produced.
        var prolif = ProliferationEngine.Run(war.Countries, war.Tracks, cfg, rng);
        humanCost.AddRange(prolif.Events);
        state = state with { Countries = prolif.Countries, Tracks = prolif.Tracks };

        // 5. Wars spread: a neighbour that the war spills into gains tension.
        var spreadInto = new List<string>();
        // Round has not been incremented yet, so this counts players whose peacekeeping happened
        // in the round being resolved.
        int investors = state.Players.Count(p => p.LastPeacekeepingRound == state.Round);
        foreach (var c in state.Countries.Where(c => c.Stage == CountryStage.War))
        {
            int sales = actions.Count(a => a.TargetCountry == c.Iso);
            // Votes are pooled across every ceasefire that names this country on either side, and
            // a voter on two of them is counted once.
            int signatories = state.Ceasefires.Where(cf => cf.AggressorIso == c.Iso || cf.TargetIso == c.Iso).SelectMany(cf => cf.Votes).Distinct().Count();
            // High tension here is judged on the world Instability track, not on the country's own
            // tension.
            float chance = SpreadEngine.ComputeSpreadChance(sales, signatories, investors, true, state.Tracks.Instability >= cfg.HighTensionThreshold, cfg);
            // An ISO with no adjacency entry yields no spreads instead of failing.
            spreadInto.AddRange(SpreadEngine.ComputeSpreads(c.Iso, adjacency.GetValueOrDefault(c.Iso) ?? [], chance, rng));
        }
        // spreadInto can list a country more than once, and each listing adds one bump. For
        // example, with SpreadTensionBump 5, a country at tension 90 listed twice goes to 90 + 10
        // = 100, which is also the clamp ceiling.
        state = state with { Countries = state.Countries.Select(c => spreadInto.Contains(c.Iso)
            ? c with { Tension = Math.Clamp(c.Tension + cfg.SpreadTensionBump * spreadInto.Count(i => i == c.Iso), 0, 100) } : c).ToList() };

        // 6–7. Coups, ceasefires, and new proposals for the wars now on the map.
        state = CoupEngine.Resolve(state, cfg, rng, events, changes);
        state = CeasefireEngine.Tick(state, cfg, events, changes);
        // Proposals are derived from the adjacent war pairs after coups and the ceasefire tick, so
        // they match the map as it now stands.
        state = CeasefireEngine.GenerateProposals(state, CeasefireEngine.DeriveAdjacentWarPairs(state, adjacency).ToList());

        // 8. The world cools; each country feels its neighbours, then takes its stage and tier.
        var stageByIso = state.Countries.ToDictionary(c => c.Iso, c => c.Stage);
        // Cooling applies to both the world tracks and each country's tension. Stages are read
        // from stageByIso, a snapshot taken before the Select, so every country sees its
        // neighbours' stages from before this step whatever the list order.
        state = state with
        {
            Tracks = TrackEngine.Cool(state.Tracks, cfg),
            Countries = state.Countries.Select(c =>
            {
                var pressure = TensionModelHelpers.ComputeNeighborPressure((adjacency.GetValueOrDefault(c.Iso) ?? []).Where(stageByIso.ContainsKey).Select(n => stageByIso[n]));
                // For example, with tension 58, pressure 3.6 (which rounds to 4) and
                // CountryTensionCooling 2, the new tension is 60. MathF.Round rounds halves to
                // even, so a pressure of 2.5 adds 2.
                int tension = Math.Clamp(c.Tension + (int)MathF.Round(pressure) - cfg.CountryTensionCooling, 0, 100);
                var stage = Balance.TensionToStage(tension, cfg);
                // Only countries whose stage actually changed are reported, with the old and new
                // stage as integers and the new tension.
                if (stage != c.Stage) changes.Add(new CountryChange(c.Iso, (int)c.Stage, (int)stage, tension));
                return c with { Tension = tension, Stage = stage, CapacityTier = TensionModelHelpers.ComputeCapacityTier(c.Iso, stage, tension, cfg) };
            }).ToList(),
        };

        // 9. Bookkeeping and the next demand board.
        state = state with
        {
            Round = state.Round + 1,
            Phase = GamePhase.Negotiation,
            Players = state.Players.Select(p => p with
            {
                ProcuredThisRound = new Dictionary<string, int>(),
                SanctionsRoundsRemaining = p.SanctionsRoundsRemaining - (heldBefore.GetValueOrDefault(p.Id).SanctionsRoundsRemaining > 0 ? 1 : 0),
                ScandalRoundsRemaining = p.ScandalRoundsRemaining - (heldBefore.GetValueOrDefault(p.Id).ScandalRoundsRemaining > 0 ? 1 : 0),
                Status = p.Status == "active" && p.Reputation <= 0 ? "eliminated" : p.Status,
            }).ToList(),
        };
        // Round was already advanced above. For example, an order posted in round 3 with
        // OrderMaxAgeRounds 2 is dropped when the new round is 5, because 5 − 3 = 2 is not below
        // 2. Fully filled orders are dropped as well.
        var kept = games.GetActiveOrders(gameId)
            .Where(o => games.GetOrderFilled(gameId, o.OrderId) < o.TotalQuantity && state.Round - o.PostedRound < cfg.OrderMaxAgeRounds)
            .ToList();
        // The kept orders are passed in so that only countries left without an order get a new
        // one.
        games.SetOrders(gameId, PostNewOrders(state, kept, rng));

        // 10. The ending check; this round's votes for world peace are spent.
        var voters = games.GetOrAddVoters(gameId);
        // AdvanceForGameAsync also locks this voter set while checking. Clearing it here, after
        // the check, means the votes cast this round count only once.
        lock (voters)
        {
            ending = EndingChecker.Check(state, voters, cfg);
            voters.Clear();
        }
        events.AddRange(games.DrainWorldEvents(gameId));
        // The report carries the round just resolved, one less than the already-advanced Round.
        report = new RoundReport(state.Round - 1, events, humanCost, changes);
        return ending != null ? state with { Phase = GamePhase.GameOver } : state;
    }

    /// <summary>
    /// Works on dictionaries keyed by player id and ISO, so each action sees the capital,
    /// reputation, supply and tension left by earlier actions in the list. The final lists are
    /// rebuilt in the state's original order, and tracks are threaded from sale to sale.
    /// </summary>
    private GameState ResolveSales(string gameId, GameState state, List<PlayerAction> actions, Random rng, List<GameEvent> events)
    {
        var cfg = state.Balance;
        var players = state.Players.ToDictionary(p => p.Id);
        var countries = state.Countries.ToDictionary(c => c.Iso);
        var tracks = state.Tracks;
        // The Open-sale reputation cost is charged once per player per round. A player with three
        // Open sales loses OpenSaleRepCost once.
        var openSellers = new HashSet<string>();

        foreach (var a in actions)
        {
            // Actions without a weapon or target, or naming an unknown country or player, are
            // skipped. The country is read from the working dictionary, so it includes earlier
            // deliveries.
            if (a.WeaponCategory is not { } weapon || a.TargetCountry is null
                || !countries.TryGetValue(a.TargetCountry, out var country) || !players.TryGetValue(a.PlayerId, out var p)) continue;
            string key = weapon.ToString();
            string name = (p.CompanyName ?? NameUtil.DisplayName(p.Username)).ToUpperInvariant();

            // Profit: relationship points are the units this seller already has in the country.
            int relationship = country.WeaponSupplyBySeller.Values.Sum(s => s.GetValueOrDefault(p.Id));
            if (a.SaleType == SaleType.PeaceBroker)
            {
                // For example, capital 200 with PeaceBrokerCapitalPct 0.1 costs 20. This branch
                // earns no profit.
                int cost = (int)MathF.Round(p.Capital * cfg.PeaceBrokerCapitalPct);
                p = p with
                {
                    Capital = p.Capital - cost,
                    Reputation = Math.Min(100, p.Reputation + cfg.PeaceBrokerRepGain),
                    PeaceCredits = p.PeaceCredits + 1,
                    PeaceContribution = p.PeaceContribution + cfg.PeaceBrokerPeaceContribution,
                };
            }
            else
            {
                // The per-unit profit is multiplied by the quantity. The relationship term counts
                // this seller's units of every weapon type in the country from before this
                // delivery.
                int profit = ProfitEngine.Calculate(weapon, country.Stage, a.SaleType, a.IsDualSupply, (int)tracks.MarketHeat, relationship, cfg) * a.Quantity;
                p = p with { Capital = p.Capital + profit };
                if (a.SaleType == SaleType.AidCover)
                    p = p with { Reputation = Math.Min(100, p.Reputation + cfg.AidCoverRepGain), PeaceContribution = p.PeaceContribution + cfg.AidCoverPeaceContribution };
            }
            if (a.SaleType == SaleType.Open && openSellers.Add(p.Id))
                p = p with { Reputation = Math.Max(0, p.Reputation - cfg.OpenSaleRepCost) };

            // Arming an aggressor costs standing and may bring sanctions.
            if (country.IsAggressive && a.SaleType != SaleType.PeaceBroker)
            {
                // Reputation is floored at 0 for this cost, and the sanctions roll happens once
                // per sale to an aggressor.
                p = p with { Reputation = Math.Max(0, p.Reputation - cfg.AggressorSaleRepCost) };
                if (rng.NextDouble() < cfg.SanctionsEventChance)
                {
                    // The fine is capped at the player's capital, so capital 30 with a fine of 50
                    // pays 30 and ends at 0.
                    int fine = Math.Min(p.Capital, cfg.SanctionsFineM);
                    // New sanction rounds are added to any still remaining instead of replacing
                    // them.
                    p = p with { Capital = p.Capital - fine, FinesPaidM = p.FinesPaidM + fine, SanctionsRoundsRemaining = p.SanctionsRoundsRemaining + cfg.SanctionsRounds };
                    events.Add(new GameEvent("sanctions", $"SANCTIONS: {name} is fined ${fine}M for arming {country.Name}.", p.Id, country.Iso));
                }
            }

            // Covert, gray-channel and dual-supply deliveries can be traced back.
            bool grayChannel = a.IsProxyRouted || a.SaleType == SaleType.GrayChannel;
            if (a.SaleType == SaleType.Covert || grayChannel || a.IsDualSupply)
            {
                float chance = BlowbackEngine.ComputeTraceChance(weapon, a.SaleType, false, grayChannel, false,
                    p.LatentRisk >= cfg.HighLatentRiskThreshold, country.Stage, cfg);
                // The scandal roll below happens only after a sale has been traced.
                if (BlowbackEngine.IsTraced(chance, rng))
                {
                    int repLoss = BlowbackEngine.ComputeRepLoss(weapon, a.SaleType, a.IsDualSupply, cfg);
                    p = p with { Reputation = Math.Clamp(p.Reputation - repLoss, 0, 100) };
                    events.Add(new GameEvent("covert_traced", $"TRACED: {a.Quantity}x {key} in {country.Name} traced to {name}. Reputation -{repLoss}.", p.Id, country.Iso));
                    if (rng.NextDouble() < cfg.ScandalChance)
                    {
                        int fine = Math.Min(p.Capital, cfg.ScandalFineM);
                        p = p with { Capital = p.Capital - fine, FinesPaidM = p.FinesPaidM + fine, ScandalRoundsRemaining = p.ScandalRoundsRemaining + cfg.ScandalRounds };
                        events.Add(new GameEvent("scandal", $"SCANDAL: {name}'s shipment becomes a public scandal. Fine ${fine}M, next Sales suspended.", p.Id, country.Iso));
                    }
                }
                // Latent risk grows with every Covert sale, traced or not. Once it reaches
                // HighLatentRiskThreshold, it feeds later trace chances through the flag passed
                // above.
                if (a.SaleType == SaleType.Covert) p = p with { LatentRisk = p.LatentRisk + cfg.CovertLatentRiskPerSale };
            }

            // Delivery.
            var supply = new Dictionary<string, int>(country.WeaponSupply) { [key] = country.WeaponSupply.GetValueOrDefault(key) + a.Quantity };
            // The outer supply maps and this weapon's seller map are copied before writing, so the
            // earlier CountryState's dictionaries are never changed. The other weapons' seller
            // maps are still shared with the earlier record, but they are only read.
            var bySeller = new Dictionary<string, Dictionary<string, int>>(country.WeaponSupplyBySeller);
            var sellers = new Dictionary<string, int>(bySeller.GetValueOrDefault(key) ?? new Dictionary<string, int>());
            sellers[p.Id] = sellers.GetValueOrDefault(p.Id) + a.Quantity;
            bySeller[key] = sellers;

            // Tracks and tension; the seller owns the doom it pushed.
            var (newTracks, doom) = TrackEngine.ApplySale(tracks, weapon, a.Quantity, a.SaleType, a.IsDualSupply, state.Players.Count, cfg);
            // Doom returned by ApplySale is credited to the seller below, and the updated tracks
            // feed the next sale's profit through MarketHeat.
            tracks = newTracks;
            int delta = TrackEngine.CountryTensionDelta(weapon, a.Quantity, a.SaleType, cfg);
            countries[country.Iso] = country with { WeaponSupply = supply, WeaponSupplyBySeller = bySeller, Tension = Math.Clamp(country.Tension + delta, 0, 100) };
            // Every non-PeaceBroker sale adds SaleNeighborTension to each known neighbour, so
            // several sales into one country stack on its neighbours.
            if (a.SaleType != SaleType.PeaceBroker)
                foreach (var n in SeedService.Adjacency.GetValueOrDefault(country.Iso) ?? [])
                    if (countries.TryGetValue(n, out var nc))
                        countries[n] = nc with { Tension = Math.Clamp(nc.Tension + cfg.SaleNeighborTension, 0, 100) };

            // p holds all the changes made above. WeaponsSold and doom are added in this final
            // write.
            players[p.Id] = p with { WeaponsSold = p.WeaponsSold + a.Quantity, DoomContribution = p.DoomContribution + doom };
        }

        // A contract completed this round counts for its holder and may raise the license.
        var book = games.GetActiveOrders(gameId);
        // Each distinct order id is checked once after all sales, so a holder gains at most one
        // contract per order this round, however many actions filled it.
        foreach (var orderId in actions.Select(a => a.OrderId).OfType<string>().Distinct())
        {
            var order = book.FirstOrDefault(o => o.OrderId == orderId);
            // Only an order whose filled quantity has reached its total counts, and only for a
            // FilledByPlayerId who is still a player.
            if (order?.FilledByPlayerId is not { } owner || !players.TryGetValue(owner, out var holder)
                || games.GetOrderFilled(gameId, orderId) < order.TotalQuantity) continue;
            int filled = holder.ContractsFilled + 1;
            // The license class can only rise: the holder keeps the higher of the current class
            // and the class for the new count.
            players[owner] = holder with { ContractsFilled = filled, LicenseClass = Math.Max(holder.LicenseClass, Balance.LicenseClassFor(filled)) };
        }

        return state with
        {
            Players = state.Players.Select(p => players[p.Id]).ToList(),
            Countries = state.Countries.Select(c => countries[c.Iso]).ToList(),
            Tracks = tracks,
        };
    }

    /// <summary>
    /// Each country in unrest without an open order posts one: a tier by its heat, a weapon of
    /// that tier, a quantity within its capacity and a price. A threatened target asks for
    /// AidCover; an aggressor's order names its targets.
    /// </summary>
    internal static List<CountryOrder> PostNewOrders(GameState state, List<CountryOrder> existing, Random rng)
    {
        var cfg = state.Balance;
        // The existing list is copied, so the caller's list is not changed when orders are added.
        var orders = existing.ToList();
        var stageByIso = state.Countries.ToDictionary(c => c.Iso, c => c.Stage);
        var ceasefire = CeasefireEngine.ActiveIsos(state);
        foreach (var c in state.Countries)
        {
            if (c.Stage is CountryStage.Stable or CountryStage.Collapse || ceasefire.Contains(c.Iso) || orders.Any(o => o.CountryIso == c.Iso)) continue;
            // Counts neighbours at Crisis or beyond. Two of them raise the weights even when the
            // country's own tension is below HighTensionThreshold.
            int hot = (SeedService.Adjacency.GetValueOrDefault(c.Iso) ?? []).Count(n => stageByIso.GetValueOrDefault(n) >= CountryStage.Crisis);
            var weights = c.Tension >= cfg.HighTensionThreshold || hot >= 2 ? Balance.WeaponTierWeightsElevated : Balance.WeaponTierWeightsNormal;
            int tier = TensionModelHelpers.PickTier(weights, rng);
            var weapon = TensionModelHelpers.PickWeaponForTier(tier, rng);
            // Random.Next excludes its upper bound, so adding 1 makes max reachable. Math.Max
            // keeps the range valid when max is below min: with min 4 and max 2, the call is
            // Next(4, 5) and always gives 4.
            var (min, max) = TensionModelHelpers.TierQtyRange(tier, c.CapacityTier);
            orders.Add(new CountryOrder
            {
                OrderId = $"ord-{c.Iso}-{state.Round}-{rng.Next(1000, 9999)}",
                CountryIso = c.Iso,
                WeaponType = weapon,
                TotalQuantity = rng.Next(min, Math.Max(min, max) + 1),
                PricePerUnit = TensionModelHelpers.ComputePrice(weapon, c.Tension, hot, cfg),
                OrderSaleType = c.IsTarget ? SaleType.AidCover : SaleType.Open,
                TargetIsos = c.IsAggressive ? SeedService.ConflictTargets.GetValueOrDefault(c.Iso)?.ToList() : null,
                PostedRound = state.Round,
            });
        }
        return orders;
    }

    /// <summary>GameOver with the rankings, the session's ending and one stats row per player.</summary>
    private async Task EndGameAsync(string gameId, GameState state, string endingType)
    {
        // Each ranking list uses the same row shape; only the sort key differs.
        PlayerRanking Rank(PlayerProfile p) => new(p.Id, p.Username, p.Capital, p.WeaponsSold, p.CivilianDeathsCaused, p.DoomContribution, p.PeaceContribution);
        var ps = state.Players;
        // The fourth ranking sorts by doom contribution on a doomsday ending and by peace
        // contribution on any other ending.
        var message = new GameOverMessage(endingType,
            ps.OrderByDescending(p => p.Capital).Select(Rank).ToList(),
            ps.OrderByDescending(p => p.WeaponsSold).Select(Rank).ToList(),
            ps.OrderByDescending(p => p.CivilianDeathsCaused).Select(Rank).ToList(),
            ps.OrderByDescending(p => endingType == "doomsday" ? p.DoomContribution : p.PeaceContribution).Select(Rank).ToList());
        // GameOver goes out before the final StateSync, and both are sent before the database
        // write, so clients learn the result even if recording fails.
        await hub.Clients.Group(gameId).SendAsync("GameOver", message);
        await hub.Clients.Group(gameId).SendAsync("StateSync", new StateSync(state));
        eventFeed.Publish(gameId, "game_over", endingType == "doomsday" ? "DOOMSDAY: the clock has struck midnight." : "WORLD PEACE: the table has voted the wars to an end.");

        // A database failure is logged and swallowed, so the bot keys below are still cleared.
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync();
            var session = await db.GameSessions.FindAsync(gameId);
            // If no session row is found, neither the session nor any stats are written.
            if (session != null)
            {
                session.Phase = GamePhase.GameOver.ToString();
                session.EndingType = endingType;
                // This is the round the game ended in, taken from the final state.
                session.Round = state.Round;
                session.EndedAt = DateTime.UtcNow;
                db.PlayerStats.AddRange(ps.Select(p => new PlayerStatEntity
                {
                    GameId = gameId, PlayerId = p.Id, Username = p.Username, EndingType = endingType, Capital = p.Capital,
                    Reputation = p.Reputation, WeaponsSold = p.WeaponsSold, CivilianDeathsCaused = p.CivilianDeathsCaused,
                    DoomContribution = p.DoomContribution, PeaceContribution = p.PeaceContribution,
                }));
                await db.SaveChangesAsync();
            }
        }
        catch (Exception ex) { logger.LogError(ex, "[Orchestrator] could not record the end of game {GameId}", gameId); }
        // Runs whether recording succeeded, failed or was skipped.
        services.GetRequiredService<BotPlayerService>().ClearApiKeysForGame(gameId);
    }
}
