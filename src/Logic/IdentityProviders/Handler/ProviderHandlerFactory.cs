namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Creates the provider handler that fits a provider's kind.
/// </summary>
public class ProviderHandlerFactory
{
    public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool isRemedy = false)
    {
        return provider switch
        {
            SamlProvider saml => new SamlHandler(saml, isRemedy),
            OidcProvider oidc => new OidcHandler(oidc, isRemedy),
            _ => new ProviderHandler(provider, isRemedy)
        };
    }
}
