// Stand-in for the game-services sign-in. It makes an RSA key at start, serves its public half as
// a JWKS (GET /.well-known/jwks.json, what UgsJwksProvider downloads) and issues RS256 ID tokens
// signed with it (POST or GET /token?playerId=...), sub = playerId, iss = "stub-signin".
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

static class SignInStandIn
{
    public const string Issuer = "stub-signin";
    static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    static readonly RSA Key = RSA.Create(2048);
    static readonly RSAParameters Pub = Key.ExportParameters(false);
    static readonly string Kid = B64(SHA256.HashData(Pub.Modulus!))[..16];

    public static void Map(WebApplication app)
    {
        app.MapGet("/.well-known/jwks.json", () => Results.Json(new
        {
            keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = Kid, n = B64(Pub.Modulus!), e = B64(Pub.Exponent!) } },
        }));
        app.MapMethods("/token", ["GET", "POST"], (string? playerId) =>
            string.IsNullOrWhiteSpace(playerId)
                ? Results.BadRequest(new { error = "playerId is required" })
                : Results.Json(new { idToken = Issue(playerId) }));
    }

    static string Issue(string playerId)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = Kid });
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = playerId, iss = Issuer, iat = now, nbf = now, exp = now + (long)Lifetime.TotalSeconds,
        });
        var signingInput = B64(header) + "." + B64(payload);
        var sig = Key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signingInput + "." + B64(sig);
    }

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
