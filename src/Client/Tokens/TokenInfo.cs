using System.Buffers.Text;
using System.Text;
using System.Text.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// Id and expiry of a token, read from its text: <c>header.payload.signature</c>, each part
/// base64url, the payload JSON with <c>jti</c> (id) and <c>exp</c> (unix seconds).
/// </summary>
public readonly struct TokenInfo
{
    public string TokenId { get; }

    /// <summary>Local time, as the callers compare it with DateTime.Now.</summary>
    public DateTime ExpirationTime { get; }

    public TokenInfo(string tokenId, DateTime expirationTime)
    {
        TokenId = tokenId;
        ExpirationTime = expirationTime;
    }

    /// <exception cref="FormatException">the text is not a token with an id and an expiry</exception>
    public static TokenInfo Parse(string token) => FromPayload(ReadPayload(token));

    internal static TokenInfo FromPayload(JsonElement payload)
    {
        var id = ReadString(payload, "jti");
        if (!payload.TryGetProperty("exp", out var exp) || !exp.TryGetInt64(out var seconds))
        {
            throw new FormatException("Token has no valid 'exp'.");
        }

        try
        {
            return new TokenInfo(id, DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime);
        }
        catch (ArgumentOutOfRangeException e)
        {
            throw new FormatException("Token 'exp' is out of range.", e);
        }
    }

    /// <summary>Returns the decoded payload of the token text.</summary>
    internal static JsonElement ReadPayload(string token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            throw new FormatException("Token must have three dot-separated parts.");
        }

        try
        {
            var json = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])); // FormatException on bad text
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("Token payload is not a JSON object.");
            }

            return document.RootElement.Clone();
        }
        catch (JsonException e)
        {
            throw new FormatException("Token payload is not valid JSON.", e);
        }
    }

    internal static string ReadString(JsonElement payload, string name)
    {
        if (!payload.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String
            || string.IsNullOrEmpty(value.GetString()))
        {
            throw new FormatException($"Token has no '{name}'.");
        }

        return value.GetString();
    }
}
