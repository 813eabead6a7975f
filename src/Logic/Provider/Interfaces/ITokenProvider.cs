using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Holds a session's claims token and entitlement tokens and tells who uses them when they change.
/// </summary>
public interface ITokenProvider
{
    event Action<AuthenticationData> OnClaimsTokenUpdated;

    event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    TokenValidity ClaimsTokenValidity { get; set; }

    TokenValidity EntitlementTokensValidity { get; set; }

    ClaimsToken ClaimsToken { get; set; }

    AuthorizationData AuthorizationData { get; set; }

    IEnumerable<EntitlementToken> EntitlementTokens { get; }

    EntitlementToken GetEntitlementToken(string siteId);

    void ClearEntitlementTokensValidity();

    /// <summary>True when the current claims token has this id; it is then marked for renewal.</summary>
    bool RefreshClaimsToken(string tokenId);

    /// <summary>True when the current claims or entitlement token has this id; it is then marked for renewal.</summary>
    bool UpdateTokenId(string tokenId);
}
