namespace Shared.Client.Tokens;

/// <summary>
/// State of the claims token or the entitlement tokens: Expired ones are not used and must be
/// renewed.
/// </summary>
public enum TokenValidity
{
    Valid,
    Invalid,
    Expired
}
