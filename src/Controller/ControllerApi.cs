using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller's HTTPS REST API. Tokens and certificates it gets are stored in the token and
/// certificate providers it was given.
/// </summary>
public class ControllerApi : IControllerApi, IRemedyActionHandler
{
    private const string HttpsIssue = "Controller: the HTTPS controller API, its certificate store, and a controller stand-in";

    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private ControllerUrl _controllerUrl;

    public ControllerApi(ControllerUrl controllerUrl, ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _controllerUrl = controllerUrl;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
    }

    public bool IsInitialized { get; private set; }

    /// <summary>Password of the last VPN certificate fetched; null before the first one.</summary>
    public string ClientCertificatePassword { get; private set; }

    public void Initialize(ControllerUrl controllerUrl, string caCertificate) => throw new NotImplementedException(HttpsIssue);

    public Task InitializeAsync(ControllerUrl controllerUrl, IdentityProvider identityProvider, ProviderHandler providerHandler) => throw new NotImplementedException(HttpsIssue);

    public bool MigrateNextCaCertificate() => throw new NotImplementedException(HttpsIssue);

    public ProviderNameObject FetchIdentityProviderByName(string name) => throw new NotImplementedException(HttpsIssue);

    public ProviderNameObject FetchIdentityProviderById(Guid providerId) => throw new NotImplementedException(HttpsIssue);

    public Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider identityProvider) => throw new NotImplementedException(HttpsIssue);

    public Task<PostAuthenticationResponse> AuthenticateAsync(ProviderDataContract providerDataContract) => throw new NotImplementedException(HttpsIssue);

    /// <summary>A new claims token for the current one with the latest device claims.</summary>
    public Task<ClaimsToken> RefreshDeviceClaimsAsync() => throw new NotImplementedException(HttpsIssue);

    /// <summary>A new claims token for the given provider data with the latest device claims.</summary>
    public Task<ClaimsToken> RefreshDeviceClaimsAsync(ProviderDataContract providerDataContract) => throw new NotImplementedException(HttpsIssue);

    public AuthorizationData UpdateEntitlementTokens() => throw new NotImplementedException(HttpsIssue);

    public bool UpdateVpnCertificate() => throw new NotImplementedException(HttpsIssue);

    public Task<X509Certificate2> UpdateVpnCertificateAsync() => throw new NotImplementedException(HttpsIssue);

    public Task<X509Certificate2> GetVpnCertificateAsync(string clientCertificatePassword) => throw new NotImplementedException(HttpsIssue);

    public Task<bool> DoesNextCaExistAsync() => throw new NotImplementedException(HttpsIssue);

    /// <summary>The controller's CA certificate (PEM).</summary>
    public Task<string> GetCaCertificateAsync() => throw new NotImplementedException(HttpsIssue);

    public Task<bool> DoesClaimsTokenNeedRefreshAsync(ITokenProvider tokenProvider) => throw new NotImplementedException(HttpsIssue);

    public Task<bool> DoesEntitlementTokenNeedsRefreshAsync(ITokenProvider tokenProvider, EntitlementToken entitlementToken) => throw new NotImplementedException(HttpsIssue);

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider identityProvider) => throw new NotImplementedException(HttpsIssue);

    public Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled) => throw new NotImplementedException(HttpsIssue);

    public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed) => throw new NotImplementedException(HttpsIssue);

    public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation otpInfo, Func<bool> isCanceled) => throw new NotImplementedException(HttpsIssue);

    public bool ValidateEnterPassword(EnterPasswordInfo enterPasswordInfo, out ErrorMessage errorMessage) => throw new NotImplementedException(HttpsIssue);

    /// <summary>Drops the open connection, which ends a request still waiting (e.g. a push).</summary>
    public void ResetConnection() => throw new NotImplementedException(HttpsIssue);

    /// <summary>Logs the session out of the controller.</summary>
    public void Logout() => throw new NotImplementedException(HttpsIssue);

    /// <summary>Forgets the controller session; <see cref="IsInitialized"/> is false afterwards.</summary>
    public void CleanUp()
    {
        IsInitialized = false;
        ClientCertificatePassword = null;
    }
}
