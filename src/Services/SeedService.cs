using ArmsFair.Shared;
using ArmsFair.Shared.Models;

namespace ArmsFair.Server.Services;

/// <summary>
/// The seed world as static data: the countries a new game starts with, their borders, the
/// ongoing conflicts among them and each one's arms-import volume.
/// </summary>
public static class SeedService
{
    /// <summary>One seed country. The two flags come from <see cref="DirectedConflicts"/>.</summary>
    public sealed record SeedCountry(string Iso, string Name, float PopulationM, int Tension, bool IsAggressor, bool IsTarget);

    /// <summary>
    /// Ongoing wars among the seed countries, aggressor first. Sudan's and Myanmar's wars are
    /// internal, so they have no pair here; their starting tension alone puts them at war.
    /// </summary>
    public static readonly List<(string Aggressor, string Target, int StartYear)> DirectedConflicts =
    [
        ("RUS", "UKR", 2022),
        ("ISR", "PSE", 2023),
        ("ISR", "LBN", 2024),
        ("SAU", "YEM", 2015),
        ("TUR", "SYR", 2016),
        ("AZE", "ARM", 2020),
        ("RWA", "COD", 2022),
    ];

    /// <summary>Aggressor ISO → the ISOs it attacks, from <see cref="DirectedConflicts"/>.</summary>
    public static readonly Dictionary<string, List<string>> ConflictTargets = DirectedConflicts
        .GroupBy(c => c.Aggressor)
        .ToDictionary(g => g.Key, g => g.Select(c => c.Target).ToList());

    // ISO, name, population (millions), starting tension, arms-import TIV. Stages under the default
    // thresholds: <20 Stable, <40 UnstablePeace, <60 Conflict, <80 Crisis, <95 War. Nobody starts
    // in Collapse. The TIV spread puts countries in every capacity band (<50, 50, 500, 2000, 6000).
    private static readonly (string Iso, string Name, float PopM, int Tension, int Tiv)[] Rows =
    [
        // Eastern Europe and the Caucasus
        ("RUS", "Russia",             144.0f,  72,   40),
        ("UKR", "Ukraine",             37.0f,  88, 8600),
        ("BLR", "Belarus",              9.2f,  34,  160),
        ("POL", "Poland",              36.7f,  22, 3400),
        ("MDA", "Moldova",              2.4f,  30,   15),
        ("GEO", "Georgia",              3.7f,  27,  120),
        ("ARM", "Armenia",              2.8f,  55,  320),
        ("AZE", "Azerbaijan",          10.2f,  48,  900),
        ("TUR", "Turkey",              85.3f,  42,  700),
        // Western Europe, far from the fighting
        ("DEU", "Germany",             84.5f,   6,  900),
        ("FRA", "France",              68.2f,   8,  120),
        ("GBR", "United Kingdom",      68.3f,   7, 1700),
        // Levant and Gulf
        ("ISR", "Israel",               9.8f,  74, 2600),
        ("PSE", "Palestine",            5.4f,  92,    0),
        ("LBN", "Lebanon",              5.8f,  66,   35),
        ("SYR", "Syria",               23.6f,  76,  140),
        ("JOR", "Jordan",              11.3f,  30,  350),
        ("IRQ", "Iraq",                45.5f,  47,  860),
        ("IRN", "Iran",                89.8f,  58,   60),
        ("SAU", "Saudi Arabia",        33.3f,  46, 7200),
        ("YEM", "Yemen",               34.4f,  84,   30),
        ("OMN", "Oman",                 4.6f,  10,  600),
        ("ARE", "United Arab Emirates",10.0f,  15, 2100),
        ("EGY", "Egypt",              112.7f,  28, 4100),
        // Nile, Horn and Great Lakes
        ("SDN", "Sudan",               48.1f,  90,   45),
        ("SSD", "South Sudan",         11.1f,  64,   20),
        ("ETH", "Ethiopia",           126.5f,  56,  110),
        ("SOM", "Somalia",             18.1f,  68,   25),
        ("RWA", "Rwanda",              14.1f,  50,   30),
        ("COD", "DR Congo",           105.6f,  82,   40),
        ("UGA", "Uganda",              48.6f,  24,   70),
        ("BDI", "Burundi",             13.2f,  37,    5),
        // South and East Asia, and one distant power
        ("AFG", "Afghanistan",         41.5f,  57,   10),
        ("PAK", "Pakistan",           240.5f,  52, 4300),
        ("IND", "India",             1428.6f,  33, 9800),
        ("CHN", "China",             1410.7f,  16, 2900),
        ("MMR", "Myanmar",             54.6f,  85, 1100),
        ("JPN", "Japan",              124.5f,   5, 3800),
        ("USA", "United States",      335.0f,  12, 1500),
    ];

    // Each land or near-sea border once; Adjacency lists it from both ends, so it is symmetric by
    // construction.
    private static readonly (string A, string B)[] Borders =
    [
        ("RUS", "UKR"), ("RUS", "BLR"), ("RUS", "POL"), ("RUS", "GEO"), ("RUS", "AZE"), ("RUS", "CHN"), ("RUS", "JPN"),
        ("UKR", "BLR"), ("UKR", "POL"), ("UKR", "MDA"), ("BLR", "POL"), ("POL", "DEU"), ("DEU", "FRA"), ("FRA", "GBR"),
        ("GEO", "ARM"), ("GEO", "AZE"), ("GEO", "TUR"), ("ARM", "AZE"), ("ARM", "TUR"), ("ARM", "IRN"), ("AZE", "TUR"), ("AZE", "IRN"),
        ("TUR", "IRN"), ("TUR", "IRQ"), ("TUR", "SYR"),
        ("ISR", "PSE"), ("ISR", "LBN"), ("ISR", "SYR"), ("ISR", "JOR"), ("ISR", "EGY"), ("PSE", "JOR"), ("PSE", "EGY"),
        ("LBN", "SYR"), ("SYR", "JOR"), ("SYR", "IRQ"), ("JOR", "IRQ"), ("JOR", "SAU"), ("JOR", "EGY"), ("IRQ", "SAU"), ("IRQ", "IRN"),
        ("IRN", "AFG"), ("IRN", "PAK"), ("IRN", "OMN"), ("IRN", "ARE"),
        ("SAU", "YEM"), ("SAU", "OMN"), ("SAU", "ARE"), ("SAU", "EGY"), ("YEM", "OMN"), ("OMN", "ARE"),
        ("EGY", "SDN"), ("SDN", "SSD"), ("SDN", "ETH"), ("SSD", "ETH"), ("SSD", "UGA"), ("SSD", "COD"), ("ETH", "SOM"),
        ("RWA", "COD"), ("RWA", "UGA"), ("RWA", "BDI"), ("COD", "UGA"), ("COD", "BDI"),
        ("AFG", "PAK"), ("AFG", "CHN"), ("PAK", "IND"), ("PAK", "CHN"), ("IND", "CHN"), ("IND", "MMR"), ("CHN", "MMR"), ("CHN", "JPN"),
    ];

    /// <summary>The seed countries, with the aggressor/target flags set from the conflict pairs.</summary>
    public static readonly IReadOnlyList<SeedCountry> Countries = Rows
        .Select(r => new SeedCountry(r.Iso, r.Name, r.PopM, r.Tension,
            IsAggressor: ConflictTargets.ContainsKey(r.Iso),
            IsTarget: DirectedConflicts.Any(c => c.Target == r.Iso)))
        .ToList();

    /// <summary>ISO → neighbouring seed ISOs, symmetric. Every seed country has a key (the USA's
    /// list is empty).</summary>
    public static readonly Dictionary<string, string[]> Adjacency = Rows.ToDictionary(
        r => r.Iso,
        r => Borders.Where(b => b.A == r.Iso || b.B == r.Iso).Select(b => b.A == r.Iso ? b.B : b.A).ToArray());

    /// <summary>ISO → arms-import volume (TIV-like), which sets the capacity band.</summary>
    public static readonly Dictionary<string, int> SipriTiv = Rows.ToDictionary(r => r.Iso, r => r.Tiv);

    /// <summary>
    /// The countries of a new game: stage and capacity tier follow from the starting tension under
    /// <paramref name="cfg"/>; population starts at its initial value; no weapons are held yet.
    /// </summary>
    public static List<CountryState> BuildCountries(BalanceConfig cfg) => Countries.Select(s =>
    {
        var stage = Balance.TensionToStage(s.Tension, cfg);
        return new CountryState
        {
            Iso = s.Iso, Name = s.Name, Tension = s.Tension, Stage = stage,
            CapacityTier = TensionModelHelpers.ComputeCapacityTier(s.Iso, stage, s.Tension, cfg),
            IsAggressive = s.IsAggressor, IsTarget = s.IsTarget,
            PopulationM = s.PopulationM, InitialPopulationM = s.PopulationM,
        };
    }).ToList();
}
