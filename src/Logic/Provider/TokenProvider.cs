/*
 * Stores a session's claims token and authorization data under one lock and tracks each one's
 * validity. Setters store the value while holding the lock but notify listeners only after leaving
 * it, so a handler that reads the provider back cannot block on it. Renewal requests match by
 * token id. UpdateTokenId tries the claims token through RefreshClaimsToken first and only then
 * the entitlement tokens, so an id found in both marks only the claims token Expired.
 */
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Keeps the claims token and the entitlement tokens. Setting one (not null) marks it Valid and
/// raises its event; a renewal request for the current token marks it Expired.
/// </summary>
public class TokenProvider : ITokenProvider
{
    /// <summary>
    /// Guards the two token fields; the setters write the validity properties inside it, but those
    /// are plain properties otherwise.
    /// </summary>
    private readonly object _lock = new();
    private ClaimsToken _claimsToken;
    private AuthorizationData _authorizationData;

    public event Action<AuthenticationData> OnClaimsTokenUpdated;

    public event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    public TokenValidity ClaimsTokenValidity { get; set; }

    public TokenValidity EntitlementTokensValidity { get; set; }

    public ClaimsToken ClaimsToken
    {
        get
        {
            lock (_lock)
            {
                return _claimsToken;
            }
        }
        set
        {
            lock (_lock)
            {
                // Null clears the token but leaves its validity as it was and raises no event.
                _claimsToken = value;
                if (value != null)
                {
                    ClaimsTokenValidity = TokenValidity.Valid;
                }
            }

            if (value != null)
            {
                OnClaimsTokenUpdated?.Invoke(new AuthenticationData(value));
            }
        }
    }

    public AuthorizationData AuthorizationData
    {
        get
        {
            lock (_lock)
            {
                return _authorizationData;
            }
        }
        set
        {
            lock (_lock)
            {
                _authorizationData = value;
                if (value != null)
                {
                    EntitlementTokensValidity = TokenValidity.Valid;
                }
            }

            if (value != null)
            {
                RaiseEntitlementTokensUpdated(value);
            }
        }
    }

    public IEnumerable<EntitlementToken> EntitlementTokens => AuthorizationData?.Tokens;

    public EntitlementToken GetEntitlementToken(string siteId)
    {
        // Null when there is no authorization data or no token for the site; with several tokens
        // for one site, the first in the list wins.
        return EntitlementTokens?.FirstOrDefault(token => token.SiteId == siteId);
    }

    public void ClearEntitlementTokensValidity()
    {
        EntitlementTokensValidity = TokenValidity.Expired;
    }

    public bool RefreshClaimsToken(string tokenId)
    {
        lock (_lock)
        {
            // A null id never matches, even when no claims token is stored.
            if (tokenId == null || _claimsToken?.Info.TokenId != tokenId)
            {
                return false;
            }

            ClaimsTokenValidity = TokenValidity.Expired;
            return true;
        }
    }

    public bool UpdateTokenId(string tokenId)
    {
        if (RefreshClaimsToken(tokenId))
        {
            return true;
        }

        lock (_lock)
        {
            // The != true comparison counts missing authorization data or a null token list as no
            // match.
            if (tokenId == null || _authorizationData?.Tokens?.Any(token => token.TokenInfo.TokenId == tokenId) != true)
            {
                return false;
            }

            EntitlementTokensValidity = TokenValidity.Expired;
            return true;
        }
    }

    /// <summary>
    /// Each listener runs at once on this thread up to its first await; a failure is only logged.
    /// </summary>
    private void RaiseEntitlementTokensUpdated(AuthorizationData authorizationData)
    {
        // Each listener is called on its own, so one that throws before returning its task does
        // not stop the rest.
        var listeners = OnEntitlementTokensUpdated?.GetInvocationList() ?? [];
        foreach (Func<AuthorizationData, Task> listener in listeners)
        {
            try
            {
                listener(authorizationData).ContinueWith(
                    task => Log.Error($"Handling new entitlement tokens failed: {task.Exception?.GetBaseException().Message}"),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                Log.Error($"Handling new entitlement tokens failed: {e.Message}");
            }
        }
    }
}
