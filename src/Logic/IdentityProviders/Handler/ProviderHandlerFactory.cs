using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Creates the provider handler that fits a provider's kind. The session creates it with its
/// action center (where sign-in links go), secure storage (where OIDC refresh tokens are kept and
/// certificates are found) and settings (the preferred certificate).
/// </summary>
public class ProviderHandlerFactory(IActionCenter actionCenter, ISecureStorage secureStorage, ISettingsManager settingsManager = null)
{
    public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool isRemedy = false)
    {
        if (isRemedy && provider is CertificateProvider { SecureCertificate: null } certificate)
        {
            // No login chose a certificate for it (the session signed in with another provider):
            // the preferred certificate, else the first in the controller's priority order.
            var certificates = secureStorage.FetchAuthenticationCertificates().SortCertificates(certificate.CertificatePriorities);
            certificate.SecureCertificate = certificates.Find(cert => string.Equals(cert.Name,
                settingsManager?.PreferredAuthenticationCertificateName, StringComparison.CurrentCultureIgnoreCase)) ?? certificates.FirstOrDefault();
        }

        return provider switch
        {
            SamlProvider saml => new SamlHandler(saml, isRemedy, actionCenter),
            OidcProvider oidc => new OidcHandler(oidc, isRemedy, actionCenter, secureStorage),
            _ => new ProviderHandler(provider, isRemedy)
        };
    }
}
