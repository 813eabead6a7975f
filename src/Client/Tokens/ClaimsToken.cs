namespace Shared.Client.Tokens;

/// <summary>
/// The claims token the controller issues at login; its id and expiry come from its text.
/// </summary>
public class ClaimsToken
{
    public TokenInfo Info { get; }

    /// <summary>The raw token text, as sent to the gateways.</summary>
    public string Token { get; }

    /// <exception cref="FormatException">bad token text</exception>
    public ClaimsToken(string token)
    {
        Info = TokenInfo.Parse(token);
        Token = token;
    }

    public override string ToString() => Token;
}
