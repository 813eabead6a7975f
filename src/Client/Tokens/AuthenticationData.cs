namespace Shared.Client.Tokens;

/// <summary>
/// Sent with ITokenProvider.OnClaimsTokenUpdated.
/// </summary>
public class AuthenticationData(ClaimsToken claimsToken)
{
    public ClaimsToken ClaimsToken { get; } = claimsToken;
}
