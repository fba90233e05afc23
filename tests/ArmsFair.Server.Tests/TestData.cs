using ArmsFair.Shared;
using ArmsFair.Shared.Enums;
using ArmsFair.Shared.Models;

namespace ArmsFair.Server.Tests;

/// <summary>Small worlds for the tests: seats, countries and states built with `with` copies.</summary>
internal static class TestData
{
    public static PlayerProfile Player(string id, int capital = 500, int licenseClass = 0, params (WeaponCategory Category, int Qty)[] stock) => new()
    {
        Id = id,
        Username = id,
        Capital = capital,
        Reputation = 70,
        LicenseClass = licenseClass,
        Inventory = stock.ToDictionary(s => s.Category.ToString(), s => s.Qty),
    };

    public static CountryState Country(string iso, int tension = 50, bool aggressive = false, bool target = false, float populationM = 40f) => new()
    {
        Iso = iso,
        Name = iso + "land",
        Tension = tension,
        Stage = Balance.TensionToStage(tension, BalanceConfig.FromDefaults()),
        IsAggressive = aggressive,
        IsTarget = target,
        PopulationM = populationM,
        InitialPopulationM = populationM,
    };

    public static GameState State(GamePhase phase, IEnumerable<PlayerProfile> players, IEnumerable<CountryState>? countries = null, string id = "g1") => new()
    {
        Id = id,
        Phase = phase,
        Players = players.ToList(),
        Countries = countries?.ToList() ?? new List<CountryState>(),
    };
}
