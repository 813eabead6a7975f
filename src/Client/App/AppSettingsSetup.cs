using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.App;

/// <summary>
/// The setup part of the app settings: what a login changes in the selected profile.
/// </summary>
public class AppSettingsSetup
{
    /// <summary>
    /// Keeps the provider's changed choices (remember-me, certificate) in the selected profile.
    /// </summary>
    public void UpdateIdentityProvider(IdentityProvider provider)
    {
        throw new NotImplementedException("Login: credentials, certificate and on-boarding OTP handlers, with secure storage, settings and device stand-ins");
    }
}
