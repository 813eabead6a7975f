using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Creates the provider handler that fits a provider's kind. The session creates it with its
/// action center (where sign-in links go) and secure storage (where OIDC refresh tokens are kept).
/// </summary>
public class ProviderHandlerFactory(IActionCenter actionCenter, ISecureStorage secureStorage)
{
    public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool isRemedy = false)
    {
        return provider switch
        {
            SamlProvider saml => new SamlHandler(saml, isRemedy, actionCenter),
            OidcProvider oidc => new OidcHandler(oidc, isRemedy, actionCenter, secureStorage),
            _ => new ProviderHandler(provider, isRemedy)
        };
    }
}
