using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;
using ArmsFair.Shared.Models.Messages;
using ArmsFair.Server.Services;
using System.Linq;

namespace ArmsFair.Server.Simulation;

/// <summary>
/// Spontaneous weapon-use step of the monthly simulation. Each aggressive country, or one in
/// Crisis or War, may fire part of its weapon supply at one target. <see cref="Roll"/> decides
/// who strikes what (combat-power deterrence, tension, Aid cover, nuclear gate);
/// <see cref="Resolve"/> applies the strikes (consume attacker stock, air-defense interception,
/// casualties, geopolitical tension and instability by weapon tier, deaths and doom attributed
/// to the sellers of the weapons used). Pure given the Random instance.
/// </summary>
public static class WeaponUseEngine
{
    private const int NuclearTier = 3;

    /// <summary>One rolled strike, produced by <see cref="Roll"/> and applied by <see cref="Resolve"/>.</summary>
    /// <param name="ConsequenceMul">Multiplier applied to the strike's quantity and to its geo/instability bumps.</param>
    public record PendingStrike(string AttackerIso, string TargetIso, WeaponCategory Weapon, int QtyUsed, float ConsequenceMul);

    /// <summary>
    /// Roll this month's strikes without mutating any country. Eligible attackers are aggressive
    /// countries or those in Crisis/War that still hold usable weapons; each picks one target
    /// (see <see cref="SelectTarget"/>) and fires with a chance reduced by the target's deterrence.
    /// </summary>
    /// <param name="cfg">Balance configuration (chances, deterrence weights, quantity clamps).</param>
    /// <param name="countries">Country state snapshot (read-only).</param>
    /// <param name="tracks">World tracks (read-only; geo tension and instability raise the chance).</param>
    /// <param name="adjacency">ISO adjacency map: country ISO → neighbor ISOs.</param>
    /// <param name="allowedActions">Validated moves this round (read-only; used for Aid cover).</param>
    /// <param name="rng">Random source (RNG injection).</param>
    public static List<PendingStrike> Roll(
        List<CountryState> countries,
        WorldTracks tracks,
        Dictionary<string, string[]> adjacency,
        List<PlayerAction> allowedActions,
        BalanceConfig cfg,
        Random rng)
    {
        // ToDictionary throws on a duplicate Iso, so each country must appear only once.
        var countryByIso = countries.ToDictionary(c => c.Iso);
        var strikes = new List<PendingStrike>();

        foreach (var attacker in countries)
        {
            if (attacker.Stage == CountryStage.Collapse) continue;
            // Learned aggression (IsAggressive) OR an escalated stage (Crisis/War)
            // gates eligibility.
            if (!(attacker.IsAggressive || attacker.Stage >= CountryStage.Crisis)) continue;

            // Air defense and ICBM components are never fired. WeaponSupply keys must parse as
            // WeaponCategory names, or Enum.Parse throws.
            var weaponSupply = attacker.WeaponSupply
                .Where(kv => kv.Value > 0 && kv.Key != nameof(WeaponCategory.AirDefense) && kv.Key != nameof(WeaponCategory.IcbmComponents))
                .Select(kv => (weapon: Enum.Parse<WeaponCategory>(kv.Key), qty: kv.Value))
                .ToList();
            if (weaponSupply.Count == 0) continue;

            // Neighbor ISOs with no entry in countries are dropped silently.
            var neighborIso = adjacency.TryGetValue(attacker.Iso, out var adj) ? adj : Array.Empty<string>();
            var neighbors = neighborIso
                .Select(iso => countryByIso.TryGetValue(iso, out var n) ? n : null)
                .Where(n => n != null)
                .Select(n => n!)
                .ToList();

            var target = SelectTarget(attacker, neighbors, countryByIso);
            if (target == null) continue;

            var aPower = TensionModelHelpers.CombatPower(attacker);
            var tPower = TensionModelHelpers.CombatPower(target);
            var havePower = tPower > 0f;
            // The deterrence ratio stays in [0,1]. With target power 30 against attacker power 10
            // it is 0.75. When the target has no combat power, its capacity tier over 4 stands in,
            // and a different weight applies.
            var deterrenceRatio = havePower
                ? tPower / (aPower + tPower)
                : target.CapacityTier / 4f;
            var deterrenceWeight = havePower ? cfg.WeaponUseDeterrencePowerWeight : cfg.WeaponUseDeterrenceWeight;

            // Tension is read on a 0–100 scale and normalized to 0–1. The same applies to geo
            // tension and instability.
            var avgNeighborTension = neighbors.Count > 0 ? (float)neighbors.Average(n => n.Tension) / 100f : 0f;
            var geoInstabilityTension = (tracks.GeoTension + tracks.Instability) / 2f / 100f;
            // Any Aid move toward the target this round grants the cover, whoever the player is.
            var hasAidCover = allowedActions.Any(a => a.TargetCountry == target.Iso && a.SaleType == SaleType.AidCover);
            var baseChance = attacker.Stage switch
            {
                CountryStage.UnstablePeace => cfg.WeaponUseBaseChanceUnstablePeace,
                CountryStage.Conflict => cfg.WeaponUseBaseChanceOpenConflict,
                CountryStage.Crisis => cfg.WeaponUseBaseChanceCrisis,
                CountryStage.War => cfg.WeaponUseBaseChanceWar,
                _ => 0f,
            };
            // The multiplier factors compound before the clamp. If deterrenceWeight·ratio goes
            // above 1, the product turns negative and the clamp floors the chance at 0.
            var chance = baseChance
                * (1f - deterrenceWeight * deterrenceRatio)
                * (hasAidCover ? cfg.WeaponUseAidCoverProtectionMul : 1f)
                * (1f + cfg.WeaponUseTensionWeight * avgNeighborTension + cfg.WeaponUseTensionWeight * geoInstabilityTension);
            chance = Math.Clamp(chance, 0f, cfg.WeaponUseMaxChance);

            // A chance of 0 never fires, because NextDouble is never below 0.
            if (rng.NextDouble() >= chance) continue;

            // Striking a stronger target carries heavier consequences.
            var consequenceMul = 1f + cfg.WeaponUseConsequenceWeight * deterrenceRatio;

            var elevatedFirepower = attacker.Tension >= cfg.HighTensionThreshold
                || neighbors.Count(n => n.Stage >= CountryStage.Crisis) >= 2;
            var weights = elevatedFirepower ? Balance.WeaponTierWeightsElevated : Balance.WeaponTierWeightsNormal;
            var availableTiers = weaponSupply.Select(w => Balance.WeaponTier(w.weapon)).Distinct().ToList();

            // The Nuclear tier is gated by a separate chance each month; when the target
            // also holds warheads, mutual deterrence scales that chance down.
            var nukeGateChance = elevatedFirepower ? cfg.WeaponUseWmdGateChanceElevated : cfg.WeaponUseWmdGateChanceNormal;
            // The warhead check uses TryParse, so unknown keys on the target are ignored instead
            // of throwing.
            var targetHasWarheads = target.WeaponSupply.Any(kv => kv.Value > 0
                && kv.Key != nameof(WeaponCategory.IcbmComponents)
                && Enum.TryParse<WeaponCategory>(kv.Key, out var twc)
                && Balance.WeaponTier(twc) == NuclearTier);
            if (availableTiers.Contains(NuclearTier) && targetHasWarheads)
                nukeGateChance *= cfg.MadMutualDeterrenceMul;
            // The second RNG draw is made only when the attacker holds a nuclear-tier weapon, so
            // adding or reordering draws here shifts every later roll for the same seed.
            var nuclearLaunched = availableTiers.Contains(NuclearTier)
                && rng.NextDouble() < nukeGateChance;
            // Without a launch, the nuclear tier is dropped from the pick. An attacker whose only
            // usable weapons are nuclear skips the month.
            if (!nuclearLaunched) availableTiers.Remove(NuclearTier);
            if (availableTiers.Count == 0) continue;

            int pickedTier;
            if (nuclearLaunched)
            {
                pickedTier = NuclearTier;
            }
            else
            {
                // Indexing by tier assumes tiers run from 0 to 3 and that weights holds at least 4
                // entries.
                var tierProbs = new float[4];
                float totalWeight = 0f;
                foreach (var availableTier in availableTiers)
                {
                    tierProbs[availableTier] = weights[availableTier];
                    totalWeight += weights[availableTier];
                }
                // When every available tier has zero weight, the attacker does not strike.
                if (totalWeight <= 0f) continue;
                for (int i = 0; i < 4; i++) tierProbs[i] /= totalWeight;
                pickedTier = TensionModelHelpers.PickTier(tierProbs, rng);
            }

            var tierCandidates = weaponSupply.Where(w => Balance.WeaponTier(w.weapon) == pickedTier).ToList();
            // The list cannot be empty, because pickedTier always comes from a tier present in
            // weaponSupply.
            var pickedWeapon = tierCandidates[rng.Next(tierCandidates.Count)];

            var unclampedQty = WeaponUseQty(pickedWeapon.weapon, cfg);
            // Quantity is rounded up after scaling and capped by the stock held. A configured
            // quantity of 0 gives 0 units, and the strike is then skipped.
            var qtyUsed = Math.Min(pickedWeapon.qty, (int)Math.Ceiling(unclampedQty * consequenceMul));
            if (qtyUsed <= 0) continue;

            strikes.Add(new PendingStrike(attacker.Iso, target.Iso, pickedWeapon.weapon, qtyUsed, consequenceMul));
        }

        return strikes;
    }

    /// <summary>Pick the target: the highest-tension country flagged as a target among neighbors and
    /// conflict targets, otherwise the highest-tension neighbor.</summary>
    private static CountryState? SelectTarget(CountryState attacker, List<CountryState> neighbors, Dictionary<string, CountryState> countryByIso)
    {
        var conflictIsos = SeedService.ConflictTargets.TryGetValue(attacker.Iso, out var list)
            ? list
            : new List<string>();
        // Union with ToHashSet removes duplicates, so a neighbor that is also a conflict target
        // counts once.
        var candidateIsos = neighbors
            .Select(n => n.Iso)
            .Union(conflictIsos)
            .ToHashSet();
        var conflictTargets = candidateIsos
            .Select(iso => countryByIso.TryGetValue(iso, out var c) ? c : null)
            .Where(c => c != null && c.IsTarget)
            .Select(c => c!)
            .ToList();

        // On equal tension, OrderByDescending keeps the input order, so the first listed candidate
        // wins.
        if (conflictTargets.Count > 0)
            return conflictTargets.OrderByDescending(c => c.Tension).First();

        if (neighbors.Count > 0)
            return neighbors.OrderByDescending(n => n.Tension).First();

        return null;
    }

    /// <summary>How many units (QtyUsed) the attacker fires per strike, by weapon category.</summary>
    private static int WeaponUseQty(WeaponCategory w, BalanceConfig cfg) => w switch
    {
        WeaponCategory.SmallArms => cfg.WeaponUseQtySmallArms,
        WeaponCategory.Vehicles => cfg.WeaponUseQtyVehicles,
        WeaponCategory.ClassIIDrones => cfg.WeaponUseQtyClassIIDrones,
        WeaponCategory.CombatHelicopters => cfg.WeaponUseQtyCombatHelicopters,
        WeaponCategory.FighterJets => cfg.WeaponUseQtyFighterJets,
        WeaponCategory.ClassIVDrones => cfg.WeaponUseQtyClassIVDrones,
        WeaponCategory.ClassVDrones => cfg.WeaponUseQtyClassVDrones,
        WeaponCategory.CruiseMissiles => cfg.WeaponUseQtyCruiseMissiles,
        WeaponCategory.IcbmComponents => cfg.WeaponUseQtyIcbmComponents,
        WeaponCategory.NuclearWarhead => cfg.WeaponUseQtyNuclearWarhead,
        WeaponCategory.FissileMaterials => cfg.WeaponUseQtyFissileMaterials,
        _ => throw new ArgumentOutOfRangeException(nameof(w)),
    };

    /// <summary>
    /// Apply rolled strikes: consume the attacker's stock (overall and per seller), let the
    /// target's air defense intercept, raise casualties, bump geopolitical tension / instability
    /// by weapon tier, attribute deaths and doom to the sellers, and emit a
    /// <see cref="HumanCostEvent"/> per strike.
    /// </summary>
    /// <param name="strikes">Strike list from <see cref="Roll"/>.</param>
    /// <param name="cities">Optional city populations per country; when given, each strike hits one
    /// city picked by population weight, otherwise a population-density heuristic is used.</param>
    public static Result Resolve(
        List<PendingStrike> strikes,
        List<CountryState> countries,
        WorldTracks tracks,
        BalanceConfig cfg,
        Random rng,
        Dictionary<string, List<CityPop>>? cities = null)
    {
        // With no strikes, the input lists and tracks are returned as they are, and Clamp is never
        // run.
        if (strikes.Count == 0)
            return new Result(countries, tracks, new List<HumanCostEvent>(), new Dictionary<string, float>(), new Dictionary<string, float>());

        var countryByIso = countries.ToDictionary(c => c.Iso);
        var events = new List<HumanCostEvent>();
        var deathsByPlayer = new Dictionary<string, float>();
        var doomByPlayer = new Dictionary<string, float>();
        var casualties = tracks.EstimatedCasualties;
        var geo = tracks.GeoTension;
        var instability = tracks.Instability;

        foreach (var pending in strikes)
        {
            // The strike is copied so it can be trimmed with `with` without changing the caller's
            // list entry.
            var strike = pending;
            if (!countryByIso.TryGetValue(strike.AttackerIso, out var attacker)
                || !countryByIso.TryGetValue(strike.TargetIso, out var target))
                continue;

            var available = attacker.WeaponSupply.GetValueOrDefault(strike.Weapon.ToString(), 0);
            if (available <= 0) continue;
            // Roll works from a snapshot, and earlier strikes in this loop may already have used
            // stock. The quantity is cut to what is left rather than dropping the strike.
            if (strike.QtyUsed > available)
                strike = strike with { QtyUsed = available };

            var city = PickCity(cities, target.Iso, Balance.WeaponTier(strike.Weapon), rng);
            float rawDeaths;
            if (city != null)
            {
                float exposed = Balance.WeaponTier(strike.Weapon) >= NuclearTier ? city.E10 : city.E5;
                // Exposure is scaled down by the population already lost. The ratio is clamped to
                // 1, so population growth never raises exposure.
                if (target.InitialPopulationM > 0f)
                    exposed *= Math.Clamp(target.PopulationM / target.InitialPopulationM, 0f, 1f);
                var lethality = LethalityFraction(strike.Weapon, cfg);
                // This is the chance that at least one of QtyUsed units is lethal, applied to the
                // exposed population. It approaches the exposed count and never exceeds it. For
                // example, lethality 0.1 with 3 units gives exposed · (1 − 0.9³) = exposed ·
                // 0.271.
                rawDeaths = exposed * (1f - MathF.Pow(1f - lethality, strike.QtyUsed));
            }
            else
            {
                var density = Math.Clamp(target.PopulationM / cfg.WeaponUseDensityReferencePopM, cfg.WeaponUseDensityFactorMin, cfg.WeaponUseDensityFactorMax);
                rawDeaths = CasualtyRate(strike.Weapon, cfg) * strike.QtyUsed * density;
            }

            // Air defense engages up to one unit per incoming unit; surplus units take a second shot.
            var airDefense = target.WeaponSupply.GetValueOrDefault(nameof(WeaponCategory.AirDefense), 0);
            var intercepted = Math.Min(airDefense, strike.QtyUsed);
            // Second shots come only from air defense left over once every incoming unit has one
            // interceptor. They are capped at the number already engaged, so each unit takes at
            // most two shots.
            var secondShots = Math.Min(Math.Max(airDefense - strike.QtyUsed, 0), intercepted);
            var airDefenseSpent = intercepted + secondShots;

            float finalDeaths;
            if (intercepted > 0 && cfg.AirDefenseSingleShotPk > 0f)
            {
                var pk = cfg.AirDefenseSingleShotPk;
                if (Balance.WeaponTier(strike.Weapon) >= NuclearTier)
                    pk *= cfg.AirDefensePkWmdMul;
                var leak = 1f - Math.Clamp(pk, 0f, 1f);
                // Each of the first intercepted units has one interceptor shot at it. secondShots
                // of those get a second shot, and the rest of the strike flies through untouched.
                // With QtyUsed 10, airDefense 14 and leak 0.3, intercepted is 10 and secondShots
                // is 4. The leak fraction is (0 + 6·0.3 + 4·0.09) / 10 = 0.216.
                var leakFraction = (strike.QtyUsed - intercepted + (intercepted - secondShots) * leak + secondShots * leak * leak) / strike.QtyUsed;
                finalDeaths = rawDeaths * leakFraction;
            }
            else if (intercepted > 0)
            {
                // This is the fallback when no single-shot Pk is configured: a linear reduction by
                // the share of units intercepted.
                finalDeaths = rawDeaths * (1f - (float)intercepted / strike.QtyUsed * cfg.AirDefenseInterceptEffectiveness);
            }
            else
            {
                finalDeaths = rawDeaths;
            }

            // The cap is a fraction of current population, converted from millions to persons. It
            // is skipped when the fraction is 0 or the population is already 0.
            if (cfg.WeaponUseMaxPopulationFractionPerStrike > 0f && target.PopulationM > 0f)
                finalDeaths = Math.Min(finalDeaths, target.PopulationM * 1_000_000f * cfg.WeaponUseMaxPopulationFractionPerStrike);

            var weaponKey = strike.Weapon.ToString();
            // The stock is copied rather than edited in place, because CountryState is replaced
            // through `with` instead of being mutated.
            var attackerSupply = new Dictionary<string, int>(attacker.WeaponSupply);
            attackerSupply[weaponKey] = Math.Max(0, attacker.WeaponSupply.GetValueOrDefault(weaponKey, 0) - strike.QtyUsed);

            var tier = Balance.WeaponTier(strike.Weapon);
            var geoBump = TierGeoBump(tier, cfg) * strike.ConsequenceMul;
            var instabilityBump = TierInstabilityBump(tier, cfg) * strike.ConsequenceMul;

            // Deaths and doom are shared among the sellers in proportion to the stock they supplied.
            var supplyBySeller = new Dictionary<string, Dictionary<string, int>>(attacker.WeaponSupplyBySeller);
            if (supplyBySeller.TryGetValue(weaponKey, out var sellerStock) && sellerStock.Count > 0)
            {
                var sellerTotal = sellerStock.Values.Sum();
                if (sellerTotal > 0)
                {
                    var doomBump = geoBump + instabilityBump;
                    // The seller map and its inner dictionary are copied before decrementing, so
                    // the attacker record held by the caller is not changed.
                    var remainingBySeller = new Dictionary<string, int>(sellerStock);
                    foreach (var (seller, sellerQty) in sellerStock)
                    {
                        // Shares add up to 1 over the sellers who have stock, so the deaths and
                        // doom attributed sum to this strike's totals. Stock with no seller entry
                        // gets no attribution at all.
                        var share = (float)sellerQty / sellerTotal;
                        deathsByPlayer[seller] = deathsByPlayer.GetValueOrDefault(seller) + finalDeaths * share;
                        doomByPlayer[seller] = doomByPlayer.GetValueOrDefault(seller) + doomBump * share;
                        // The per-seller quantity used is rounded separately for each seller. The
                        // per-seller remainders can therefore drift from the overall WeaponSupply
                        // count by a unit or so.
                        var sellerUsed = (int)MathF.Round(strike.QtyUsed * share);
                        remainingBySeller[seller] = Math.Max(0, sellerQty - sellerUsed);
                    }
                    supplyBySeller[weaponKey] = remainingBySeller;
                }
            }

            attacker = attacker with { WeaponSupply = attackerSupply, WeaponSupplyBySeller = supplyBySeller };
            // The updated attacker is written back before the next strike. Later strikes by the
            // same country then see the stock already consumed.
            countryByIso[attacker.Iso] = attacker;

            if (airDefenseSpent > 0 && cfg.AirDefenseConsumable)
            {
                // Air defense is used up only when configured to be consumable. The spend includes
                // the second shots.
                var targetSupply = new Dictionary<string, int>(target.WeaponSupply) { [nameof(WeaponCategory.AirDefense)] = Math.Max(0, airDefense - airDefenseSpent) };
                // The sellers' records shrink with the stock, each by its share of what was spent.
                var targetBySeller = new Dictionary<string, Dictionary<string, int>>(target.WeaponSupplyBySeller);
                if (targetBySeller.TryGetValue(nameof(WeaponCategory.AirDefense), out var adSellers) && adSellers.Values.Sum() is > 0 and var adTotal)
                    targetBySeller[nameof(WeaponCategory.AirDefense)] = adSellers.ToDictionary(kv => kv.Key, kv => Math.Max(0, kv.Value - (int)MathF.Round(airDefenseSpent * (float)kv.Value / adTotal)));
                target = target with { WeaponSupply = targetSupply, WeaponSupplyBySeller = targetBySeller };
            }

            // Population is in millions and deaths are in persons, hence the division.
            if (target.PopulationM > 0f)
                target = target with { PopulationM = Math.Max(0f, target.PopulationM - finalDeaths / 1_000_000f) };
            countryByIso[target.Iso] = target;

            casualties += finalDeaths;
            geo += geoBump;
            instability += instabilityBump;

            events.Add(new HumanCostEvent(
                FormatDescription(attacker, target, strike, intercepted, finalDeaths, city),
                target.Iso,
                finalDeaths,
                attacker.Iso,
                strike.Weapon.ToString(),
                city?.Name));
        }

        // A non-positive casualty target is treated as 1, which avoids dividing by zero. The track
        // follows the cumulative death toll, war casualties included, and never drops below it;
        // this round's strikes add on top, so the costs other events put on it stay.
        var total = cfg.CivilianCostCasualtyTarget > 0f ? cfg.CivilianCostCasualtyTarget : 1f;
        var civilianCost = Math.Clamp(Math.Max(casualties / total * 100f, tracks.CivilianCost + (casualties - tracks.EstimatedCasualties) / total * 100f), 0f, 100f);

        var updatedTracks = (tracks with
        {
            GeoTension = geo,
            Instability = instability,
            CivilianCost = civilianCost,
            EstimatedCasualties = casualties,
        }).Clamp();

        return new Result(
            Countries: countryByIso.Values.ToList(),
            Tracks: updatedTracks,
            Events: events,
            DeathsByPlayer: deathsByPlayer,
            DoomByPlayer: doomByPlayer);
    }

    /// <summary>Population-weighted pick of a single target city (E10 population; nuclear tier squares the weight).</summary>
    private static CityPop? PickCity(Dictionary<string, List<CityPop>>? cities, string iso, int weaponTier, Random rng)
    {
        if (cities == null || !cities.TryGetValue(iso, out var list) || list.Count == 0) return null;
        double total = 0;
        // Up to 64 cities, the weights go on the stack, and larger lists use the heap.
        Span<double> w = list.Count <= 64 ? stackalloc double[list.Count] : new double[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            double e = Math.Max(1f, list[i].E10); // guard non-positive pops — weights must be strictly positive
            if (weaponTier >= NuclearTier) e *= e; // nuclear tier favors the largest cities
            w[i] = e;
            total += e;
        }
        var r = rng.NextDouble() * total;
        // Floating-point rounding can leave r slightly above 0 after the loop, so the last city is
        // returned as a fallback.
        for (int i = 0; i < list.Count; i++) { r -= w[i]; if (r <= 0) return list[i]; }
        return list[^1];
    }

    /// <summary>Category-specific lethality per unit against a city's exposed population.</summary>
    private static float LethalityFraction(WeaponCategory w, BalanceConfig cfg) => w switch
    {
        WeaponCategory.SmallArms => cfg.WeaponLethalitySmallArms,
        WeaponCategory.Vehicles => cfg.WeaponLethalityVehicles,
        WeaponCategory.ClassIIDrones => cfg.WeaponLethalityClassIIDrones,
        WeaponCategory.CombatHelicopters => cfg.WeaponLethalityCombatHelicopters,
        WeaponCategory.FighterJets => cfg.WeaponLethalityFighterJets,
        WeaponCategory.ClassIVDrones => cfg.WeaponLethalityClassIVDrones,
        WeaponCategory.ClassVDrones => cfg.WeaponLethalityClassVDrones,
        WeaponCategory.CruiseMissiles => cfg.WeaponLethalityCruiseMissiles,
        WeaponCategory.IcbmComponents => cfg.WeaponLethalityIcbmComponents,
        WeaponCategory.NuclearWarhead => cfg.WeaponLethalityNuclearWarhead,
        WeaponCategory.FissileMaterials => cfg.WeaponLethalityFissileMaterials,
        _ => throw new ArgumentOutOfRangeException(nameof(w)),
    };

    /// <summary>Category-specific casualties per unit used, for the population-density fallback.</summary>
    private static float CasualtyRate(WeaponCategory w, BalanceConfig cfg) => w switch
    {
        WeaponCategory.SmallArms => cfg.CasualtyRateSmallArms,
        WeaponCategory.Vehicles => cfg.CasualtyRateVehicles,
        WeaponCategory.ClassIIDrones => cfg.CasualtyRateClassIIDrones,
        WeaponCategory.CombatHelicopters => cfg.CasualtyRateCombatHelicopters,
        WeaponCategory.FighterJets => cfg.CasualtyRateFighterJets,
        WeaponCategory.ClassIVDrones => cfg.CasualtyRateClassIVDrones,
        WeaponCategory.ClassVDrones => cfg.CasualtyRateClassVDrones,
        WeaponCategory.CruiseMissiles => cfg.CasualtyRateCruiseMissiles,
        WeaponCategory.IcbmComponents => cfg.CasualtyRateIcbmComponents,
        WeaponCategory.NuclearWarhead => cfg.CasualtyRateNuclearWarhead,
        WeaponCategory.FissileMaterials => cfg.CasualtyRateFissileMaterials,
        _ => throw new ArgumentOutOfRangeException(nameof(w)),
    };

    /// <summary>Geopolitical tension bump by weapon tier (raw config value).</summary>
    private static float TierGeoBump(int tier, BalanceConfig cfg) => tier switch
    {
        0 => cfg.WeaponUseGeoBumpTier0,
        1 => cfg.WeaponUseGeoBumpTier1,
        2 => cfg.WeaponUseGeoBumpTier2,
        _ => cfg.WeaponUseGeoBumpTier3,
    };

    /// <summary>Instability bump by weapon tier (raw config value).</summary>
    private static float TierInstabilityBump(int tier, BalanceConfig cfg) => tier switch
    {
        0 => cfg.WeaponUseInstabilityBumpTier0,
        1 => cfg.WeaponUseInstabilityBumpTier1,
        2 => cfg.WeaponUseInstabilityBumpTier2,
        _ => cfg.WeaponUseInstabilityBumpTier3,
    };

    private static string WeaponDisplayName(WeaponCategory w) => w switch
    {
        WeaponCategory.SmallArms => "Small Arms",
        WeaponCategory.Vehicles => "Vehicles",
        WeaponCategory.ClassIIDrones => "Class II Drones",
        WeaponCategory.CombatHelicopters => "Combat Helicopters",
        WeaponCategory.FighterJets => "Fighter Jets",
        WeaponCategory.ClassIVDrones => "Class IV Drones",
        WeaponCategory.ClassVDrones => "Class V Drones",
        WeaponCategory.CruiseMissiles => "Cruise Missiles",
        WeaponCategory.IcbmComponents => "ICBM Components",
        WeaponCategory.NuclearWarhead => "Nuclear Warheads",
        WeaponCategory.FissileMaterials => "Fissile Materials",
        _ => w.ToString(),
    };

    private static string FormatDescription(CountryState attacker, CountryState target, PendingStrike strike, int intercepted, float finalDeaths, CityPop? city)
    {
        var interceptNote = intercepted > 0 ? $" ({target.Name}'s Air Defense intercepts {intercepted})" : "";
        var place = city != null
            ? city.Name.ToUpperInvariant() + ", " + target.Name.ToUpperInvariant()
            : target.Name.ToUpperInvariant();
        return $"{attacker.Name.ToUpperInvariant()} strikes {place} with {strike.QtyUsed} {WeaponDisplayName(strike.Weapon)}: est. {FormatCount(finalDeaths)} civilian deaths{interceptNote}.";
    }

    private static string FormatCount(float n)
    {
        // Values of a million or more show as "M" and values of a thousand or more as "K", each to
        // one decimal place. For example, 2,345,000 becomes "2.3M".
        return n >= 1_000_000f ? $"{n / 1_000_000f:F1}M"
            : n >= 1_000f ? $"{n / 1_000f:F1}K"
            : $"{n:F0}";
    }

    /// <summary>Result of applying weapon-use strikes.</summary>
    /// <param name="Countries">Updated country states (stocks consumed, air defense spent, population reduced).</param>
    /// <param name="Tracks">Updated world tracks (geo, instability, civilian cost, casualties).</param>
    /// <param name="Events">Human-cost news events.</param>
    /// <param name="DeathsByPlayer">Civilian deaths attributed to each seller of the weapons used.</param>
    /// <param name="DoomByPlayer">Geo and instability bumps attributed to each seller of the weapons used.</param>
    public record Result(List<CountryState> Countries, WorldTracks Tracks, List<HumanCostEvent> Events, Dictionary<string, float> DeathsByPlayer, Dictionary<string, float> DoomByPlayer);
}
