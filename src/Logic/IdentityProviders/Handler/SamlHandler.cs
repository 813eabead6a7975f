namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Renews a SAML sign-in through the identity provider's page.
/// </summary>
public class SamlHandler(SamlProvider provider, bool isRemedy) : ProviderHandler(provider, isRemedy)
{
    /// <summary>Sends the sign-in link again for a sign-in still waiting.</summary>
    public void Retry(SamlProvider provider, Guid? liveAppInstance)
    {
        throw new NotImplementedException(ExternalSignInIssue);
    }
}
