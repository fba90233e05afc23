/*
 * Downloads a JSON Web Key Set from a URL and caches its keys, refetching when the cache is empty
 * or over five minutes old; a failed fetch is logged and the previous keys are returned.
 */
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;

internal class UgsJwksProvider
{
    private readonly string _jwksUrl;
    private readonly HttpClient _http = new();
    private IReadOnlyList<SecurityKey> _cachedKeys = Array.Empty<SecurityKey>();
    private DateTime _lastFetch = DateTime.MinValue;

    public UgsJwksProvider(string jwksUrl) { _jwksUrl = jwksUrl; }

    public async Task<IReadOnlyList<SecurityKey>> GetKeysAsync()
    {
        if (_cachedKeys.Count == 0 || DateTime.UtcNow - _lastFetch > TimeSpan.FromMinutes(5))
        {
            try
            {
                var json = await _http.GetStringAsync(_jwksUrl);
                var jwks = new JsonWebKeySet(json);
                _cachedKeys = jwks.Keys.Cast<SecurityKey>().ToList();
                // Set only after a successful parse, so a failure leaves the cache stale and the
                // next call retries.
                _lastFetch = DateTime.UtcNow;
            }
            catch (Exception ex) { Console.Error.WriteLine($"[UgsJwksProvider] JWKS fetch failed: {ex.Message}"); }
        }
        return _cachedKeys;
    }
}
