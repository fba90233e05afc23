/*
 * Reads a JSON map of keys to lists of city population rows from the GeoData folder next to the
 * application, once per process, and keeps it in a static field for every later call. A missing
 * file, a JSON null, or any read or parse error all produce an empty map instead of an exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArmsFair.Server.Simulation;

/// <summary>City WorldPop row (<c>GeoData/cities_population.json</c>).</summary>
public record CityPop(
    [property: JsonPropertyName("n")] string Name,
    [property: JsonPropertyName("cap")] bool IsCapital,
    [property: JsonPropertyName("lat")] double Lat,
    [property: JsonPropertyName("lon")] double Lon,
    [property: JsonPropertyName("pop")] int WpmPopulation,
    [property: JsonPropertyName("e2")] float E2,
    [property: JsonPropertyName("e5")] float E5,
    [property: JsonPropertyName("e10")] float E10);

/// <summary>Loads city-level population data; gracefully returns empty if file missing.</summary>
public static class CityPopCatalog
{
    private static readonly object _lock = new();
    private static Dictionary<string, List<CityPop>>? _cities;

    public static Dictionary<string, List<CityPop>> Load()
    {
        // Lock-free fast path; the second check inside the lock stops two racing threads from both
        // reading the file.
        if (_cities != null) return _cities;
        lock (_lock)
        {
            if (_cities != null) return _cities;
            var path = Path.Combine(AppContext.BaseDirectory, "GeoData", "cities_population.json");
            try
            {
                _cities = !File.Exists(path)
                    ? new()
                    : JsonSerializer.Deserialize<Dictionary<string, List<CityPop>>>(File.ReadAllText(path)) ?? new();
            }
            catch { _cities = new(); }
        }
        // An empty result is cached too, so the file is never read again in this process.
        return _cities;
    }
}
