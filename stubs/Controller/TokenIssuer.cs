// Stands in for the controller's token service: claims and entitlement tokens as
// header.payload.signature (base64url; payload jti, exp, sub, site, gen; HMAC-SHA256 with a key
// made at start), checked on the way back in and revoked at logout.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Stubs.Controller;

public class TokenIssuer
{
    private static readonly string Header = Encode("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray());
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

        var body = Header + "." + Encode(JsonSerializer.SerializeToUtf8Bytes(payload));
        return body + "." + Encode(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(body)));
    }

    /// <summary>The payload of a token this issuer signed that is neither expired nor revoked; null otherwise.</summary>
    public JsonElement? Read(string token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }

        var signature = HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Encode(signature)), Encoding.ASCII.GetBytes(parts[2])))
        {
            return null;
        }

        var payload = JsonDocument.Parse(Convert.FromBase64String(ToBase64(parts[1]))).RootElement.Clone();
        var expired = payload.GetProperty("exp").GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return expired || _revoked.ContainsKey(payload.GetProperty("jti").GetString()) ? null : payload;
    }

    public void Revoke(string tokenId) => _revoked[tokenId] = true;

    private static string Encode(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string ToBase64(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
    }
}
