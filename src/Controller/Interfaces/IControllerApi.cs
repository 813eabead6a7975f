using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

/// <summary>
/// The controller's REST API as the login sequence uses it. Token and certificate calls store
/// what they get in the token and certificate providers.
/// </summary>
public interface IControllerApi
{
    bool IsInitialized { get; }

    /// <summary>
    /// The controller's CA certificate (PEM), fetched before the controller is trusted; the caller
    /// checks its fingerprint before trusting it.
    /// </summary>
    string FetchCaCertificate(ControllerUrl controllerUrl);

    /// <summary>Connects to the controller trusting the given PEM CA certificate.</summary>
    void Initialize(ControllerUrl controllerUrl, string caCertificate);

    /// <summary>Switches to the controller's next CA certificate; false when there is none.</summary>
    bool MigrateNextCaCertificate();

    /// <summary>The named identity provider, or null when the controller has none by that name.</summary>
    ProviderNameObject FetchIdentityProviderByName(string name);

    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider identityProvider);

    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);

    AuthorizationData UpdateEntitlementTokens();

    bool UpdateVpnCertificate();

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider identityProvider);

    void CleanUp();
}
