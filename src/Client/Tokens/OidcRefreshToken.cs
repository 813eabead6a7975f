using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// The OIDC refresh token kept in secure storage per provider, as JSON
/// <c>{"username": ..., "refreshToken": ...}</c>.
/// </summary>
public class OidcRefreshToken
{
    [JsonPropertyName("username")]
    public string Username { get; init; }

    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; init; }

    /// <summary>Null for null or empty text, or when no refresh token is in it.</summary>
    /// <exception cref="FormatException">bad JSON</exception>
    public static OidcRefreshToken CreateFromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        var token = Serializer.ToObject<OidcRefreshToken>(json);
        return string.IsNullOrEmpty(token?.RefreshToken) ? null : token;
    }
}
