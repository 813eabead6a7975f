using System.Collections.Concurrent;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.App;

/// <summary>
/// The setup part of the app settings: the choices a login made for an identity provider
/// (remember-me, the certificate), kept by provider type and name.
/// </summary>
public class AppSettingsSetup
{
    private readonly ConcurrentDictionary<string, IdentityProvider> _providers = new();

    /// <summary>Keeps the provider's changed choices (remember-me, certificate).</summary>
    public void UpdateIdentityProvider(IdentityProvider provider) => _providers[Key(provider)] = provider;

    /// <summary>
    /// Gives a provider made anew (e.g. from the controller's provider list) the choices kept for
    /// the same provider, where its login handler reads them.
    /// </summary>
    public void RestoreIdentityProvider(IdentityProvider provider)
    {
        switch (provider, _providers.GetValueOrDefault(Key(provider)))
        {
            case (CredentialProvider credentials, CredentialProvider kept):
                credentials.RememberMe = kept.RememberMe;
                break;
            case (CertificateProvider certificate, CertificateProvider kept):
                certificate.SecureCertificate = kept.SecureCertificate;
                break;
        }
    }

    private static string Key(IdentityProvider provider) => $"{provider.Type}:{provider.Name}";
}
