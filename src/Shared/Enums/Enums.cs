namespace ArmsFair.Shared.Enums;

// Tiers follow TensionModelHelpers: light, mid, heavy, WMD. Logistics has no catalog entry.
public enum WeaponCategory
{
    SmallArms, Vehicles, ClassIIDrones, CombatHelicopters, FighterJets, ClassIVDrones, ClassVDrones,
    AirDefense, CruiseMissiles, IcbmComponents, NuclearWarhead, FissileMaterials, Logistics
}

// The first four are the strings of the LLM sales tool's saleType enum.
public enum SaleType { Open, Covert, AidCover, PeaceBroker, DualSupply, GrayChannel }

public enum CountryStage { Stable = 0, UnstablePeace = 1, Conflict = 2, Crisis = 3, War = 4, Collapse = 5 }

public enum GamePhase { Lobby, Negotiation, Procurement, Sales, Consequences, GameOver }

public enum BotProvider { Claude, ChatGpt }

public enum BotArchetype { AggressiveProfiteer, CautiousBalanced, PeaceBroker, Opportunist }

public enum GameMode { Standard }

public enum CoupOutcome { Success, Partial, FailConcealed, FailExposed, Blowback }
