namespace Shared.Client.Tokens;

/// <summary>
/// An entitlement token for one site; id, expiry and site come from its text (<c>site</c>).
/// </summary>
public class EntitlementToken
{
    public TokenInfo TokenInfo { get; }

    public string SiteId { get; }

    public string Token { get; }

    /// <exception cref="FormatException">bad token text or no site</exception>
    public EntitlementToken(string token)
    {
        var payload = TokenInfo.ReadPayload(token);
        TokenInfo = TokenInfo.FromPayload(payload);
        SiteId = TokenInfo.ReadString(payload, "site");
        Token = token;
    }

    public override string ToString() => Token;
}
