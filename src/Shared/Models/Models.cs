/*
 * Records that describe one game. GameState holds the players, countries, world tracks, its own
 * BalanceConfig, ceasefires and coups, and changes are made by `with` copies, as TickerService
 * does when it rewrites a player's Status. Lists and dictionaries are mutable objects inside
 * init-only properties, so a `with` copy shares them with the original unless they are replaced.
 * PlayerAction is a class with init-only properties rather than a record.
 */
using ArmsFair.Shared.Enums;

namespace ArmsFair.Shared.Models;

public record GameState
{
    public string Id { get; init; } = "";
    public int Round { get; init; } = 1;
    public GamePhase Phase { get; init; } = GamePhase.Lobby;
    public List<PlayerProfile> Players { get; init; } = new();
    public List<CountryState> Countries { get; init; } = new();
    public WorldTracks Tracks { get; init; } = new();
    /// <summary>
    /// Each new GameState gets its own default config instance.
    /// </summary>
    public BalanceConfig Balance { get; init; } = BalanceConfig.FromDefaults();
    public List<CeasefireAgreement> Ceasefires { get; init; } = new();
    public List<CoupProposal> Coups { get; init; } = new();
}

public record PlayerProfile
{
    public string Id { get; init; } = "";
    public string Username { get; init; } = "";
    public string? CompanyName { get; init; }
    // "active", "eliminated" (reputation 0) or "kicked" (idle).
    public string Status { get; init; } = "active";
    /// <summary>
    /// A null Provider together with a null Archetype is what TickerService treats as a human seat
    /// for idle kicking.
    /// </summary>
    public BotProvider? Provider { get; init; }
    public BotArchetype? Archetype { get; init; }
    public int Capital { get; init; }
    public int Reputation { get; init; }
    /// <summary>
    /// Indexes Balance's per-class tables (0–4); LicenseClassFor maps ContractsFilled to a class,
    /// so 8 filled contracts give class 2.
    /// </summary>
    public int LicenseClass { get; init; }
    public int ContractsFilled { get; init; }
    public Dictionary<string, int> Inventory { get; init; } = new();
    public Dictionary<string, int> ProcuredThisRound { get; init; } = new();
    // Country ISO → last round this player supplied it (Dual Supply cooldown).
    public Dictionary<string, int> RecentSupply { get; init; } = new();
    public int SanctionsRoundsRemaining { get; init; }
    public int ScandalRoundsRemaining { get; init; }
    public int LatentRisk { get; init; }
    public int WeaponsSold { get; init; }
    public float PeaceContribution { get; init; }
    public float DoomContribution { get; init; }
    public float CivilianDeathsCaused { get; init; }
    public int PeaceCredits { get; init; }
    public int LastPeacekeepingRound { get; init; }
    public int PeacekeepingActionsThisRound { get; init; }
    public int PeacekeepingInvestmentsTotal { get; init; }
    public int CeasefireVotesCast { get; init; }
    public int LastCeasefireVoteRound { get; init; }
    public int CeasefireVotesThisRound { get; init; }
    public int CeasefiresBroken { get; init; }
    public int CeasefiresCompleted { get; init; }
    public int CoupsBacked { get; init; }
    public int FinesPaidM { get; init; }
}

public record CountryState
{
    public string Iso { get; init; } = "";
    public string Name { get; init; } = "";
    public int Tension { get; init; }
    /// <summary>
    /// TensionToStage derives a stage from a tension value, so tension 45 gives Conflict.
    /// </summary>
    public CountryStage Stage { get; init; }
    /// <summary>
    /// Indexes Balance's CapTierQty tables (0–4); tier 2 caps a light-weapon ask at 8.
    /// </summary>
    public int CapacityTier { get; init; }
    public bool IsAggressive { get; init; }
    public bool IsTarget { get; init; }
    public float PopulationM { get; init; }
    public float InitialPopulationM { get; init; }
    public Dictionary<string, int> WeaponSupply { get; init; } = new();
    // Category → seller id → units delivered and not yet used.
    public Dictionary<string, Dictionary<string, int>> WeaponSupplyBySeller { get; init; } = new();
}

public record WorldTracks
{
    public float MarketHeat { get; init; }
    public float Instability { get; init; }
    public float GeoTension { get; init; }
    public float CivilianCost { get; init; }
    /// <summary>
    /// The other four tracks are clamped to 100 by Clamp, but this count has no upper bound.
    /// </summary>
    public float EstimatedCasualties { get; init; }

    // The four tracks stay in 0..100; casualties are a count and only stay non-negative.
    public WorldTracks Clamp() => this with
    {
        MarketHeat = Math.Clamp(MarketHeat, 0f, 100f),
        Instability = Math.Clamp(Instability, 0f, 100f),
        GeoTension = Math.Clamp(GeoTension, 0f, 100f),
        CivilianCost = Math.Clamp(CivilianCost, 0f, 100f),
        EstimatedCasualties = Math.Max(0f, EstimatedCasualties),
    };
}

public record CountryOrder
{
    public string OrderId { get; init; } = "";
    public string CountryIso { get; init; } = "";
    public WeaponCategory WeaponType { get; init; }
    public int TotalQuantity { get; init; }
    /// <summary>
    /// Demand price defaults range from 8 per unit for small arms to 3200 for nuclear warheads.
    /// </summary>
    public int PricePerUnit { get; init; }
    public SaleType OrderSaleType { get; init; } = SaleType.Open;
    // Countries an aggressor's order is meant to be used against.
    public List<string>? TargetIsos { get; init; }
    public string? FilledByPlayerId { get; init; }
    public int PostedRound { get; init; }
}

public record CeasefireAgreement
{
    public string Id { get; init; } = "";
    public string AggressorIso { get; init; } = "";
    public string TargetIso { get; init; } = "";
    /// <summary>
    /// A free-form string starting at "proposed"; CoupProposal uses the same default.
    /// </summary>
    public string Status { get; init; } = "proposed";
    public int ProposedRound { get; init; }
    public List<string> Votes { get; init; } = new();
    public int RoundsRemaining { get; init; }
    public int TotalRoundsGranted { get; init; }
    public int ExtensionsUsed { get; init; }
}

public record CoupProposal
{
    public string Id { get; init; } = "";
    public string TargetIso { get; init; } = "";
    public string Status { get; init; } = "proposed";
    public int ProposedRound { get; init; }
    public List<string> Votes { get; init; } = new();
    public WeaponCategory TitheCategory { get; init; }
    public int TitheQuantity { get; init; }
}

// One queued sale line, resolved in the Consequences step.
public class PlayerAction
{
    public string PlayerId { get; init; } = "";
    public SaleType SaleType { get; init; }
    public string? TargetCountry { get; init; }
    /// <summary>
    /// Nullable, unlike the non-null WeaponType on CountryOrder.
    /// </summary>
    public WeaponCategory? WeaponCategory { get; init; }
    public bool IsDualSupply { get; init; }
    public bool IsProxyRouted { get; init; }
    public int Quantity { get; init; }
    public string? OrderId { get; init; }
}
