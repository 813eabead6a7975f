// Stands in for the controller's token service: claims and entitlement tokens as SignedToken
// (payload jti, exp, sub, site, gen; a key made at start), checked on the way back in and revoked
// at logout.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Stubs.Controller;

public class TokenIssuer
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, bool> _revoked = new();

    /// <summary>Grows at each CA change; tokens of an older generation need a refresh.</summary>
    public int Generation { get; set; }

    /// <summary>The signing key, for a gateway stand-in that checks the tokens' signatures.</summary>
    public byte[] Key => _key;

    /// <summary>A claims token (no site) or an entitlement token for the site.</summary>
    public string Issue(string user, string site, int lifetimeSeconds)
    {
        var payload = new Dictionary<string, object>
        {
            ["jti"] = Guid.NewGuid().ToString("N"),
            ["exp"] = DateTimeOffset.UtcNow.AddSeconds(lifetimeSeconds).ToUnixTimeSeconds(),
            ["sub"] = user,
            ["gen"] = Generation
        };
        if (site != null)
        {
            payload["site"] = site;
        }

        return SignedToken.Sign(_key, payload);
    }

    /// <summary>The payload of a token this issuer signed that is neither expired nor revoked; null otherwise.</summary>
    public JsonElement? Read(string token) =>
        SignedToken.Read(_key, token) is { } payload && !_revoked.ContainsKey(payload.GetProperty("jti").GetString()) ? payload : null;

    public void Revoke(string tokenId) => _revoked[tokenId] = true;
}
