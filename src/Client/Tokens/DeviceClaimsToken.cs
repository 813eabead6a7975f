namespace Shared.Client.Tokens;

/// <summary>
/// A token with the device's claims, renewed on each change of the claims.
/// </summary>
public class DeviceClaimsToken
{
    public TokenInfo Info { get; }

    public string Token { get; }

    /// <exception cref="FormatException">bad token text</exception>
    public DeviceClaimsToken(string token)
    {
        Info = TokenInfo.Parse(token);
        Token = token;
    }

    public override string ToString() => Token;
}
