using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Request;
using Shared.Client.Logic.Components.Controller.Response;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller's HTTPS REST API (JSON). The controller is trusted only through its CA
/// certificate (or the next CA while <see cref="CertificationForceUpdate.NextCaCert"/> is set).
/// Answers become the Shared.Http.Exceptions, a failed connection an IOException, a refused server
/// certificate a CertificateInvalidException. Tokens and certificates it gets are stored in the
/// token and certificate providers it was given.
/// </summary>
public class ControllerApi : IControllerApi, IRemedyActionHandler
{
    /// <summary>Header with the API version this client speaks; the controller answers 406 to one it does not accept.</summary>
    public const string ApiVersionHeader = "Api-Version";
    public const string ApiVersion = "1";

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PushPollInterval = TimeSpan.FromMilliseconds(200);

    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private ControllerUrl _controllerUrl;
    private string _caCertificate;
    private HttpClient _client;
    private (string Message, bool InvalidCa) _refusal;
    private CancellationTokenSource _remedyReset = new();

    public ControllerApi(ControllerUrl controllerUrl, ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _controllerUrl = controllerUrl;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
    }

    public bool IsInitialized { get; private set; }

    /// <summary>Password of the last VPN certificate fetched; null before the first one.</summary>
    public string ClientCertificatePassword { get; private set; }

    public string FetchCaCertificate(ControllerUrl controllerUrl)
    {
        // Any server certificate is accepted here: the caller trusts the fetched CA only after
        // checking its fingerprint.
        using var client = CreateClient(controllerUrl, (_, _, _, _) => true);
        return Sync(WithApiVersionCheck(() => ReadAsync<CaCertificateResponse>(client, HttpMethod.Get, "api/ca"))).Certificate;
    }

    public void Initialize(ControllerUrl controllerUrl, string caCertificate) =>
        Sync(WithApiVersionCheck(() => InitializeCoreAsync(controllerUrl, caCertificate)));

    public Task InitializeAsync(ControllerUrl controllerUrl, IdentityProvider identityProvider, ProviderHandler providerHandler) =>
        InitializeCoreAsync(controllerUrl, _certificateProvider.CaCertificate);

    public bool MigrateNextCaCertificate()
    {
        var next = _certificateProvider.NextCaCertificate;
        if (string.IsNullOrEmpty(next) || _client == null)
        {
            return false;
        }

        Log.Info("Trusting the controller's next CA certificate from now on.");
        _caCertificate = next;
        _certificateProvider.CaCertificate = next;
        _certificateProvider.NextCaCertificate = null;
        if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
        {
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
        }

        IsInitialized = true;
        return true;
    }

    public ProviderNameObject FetchIdentityProviderByName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        try
        {
            return Sync(CallAsync<ProviderNameObject>(HttpMethod.Get, "api/providers/" + Uri.EscapeDataString(name)));
        }
        catch (HttpException e) when (e.StatusCode == 404)
        {
            return null;
        }
    }

    /// <summary>The identity provider a remedy names; null when the controller cannot give it.</summary>
    public ProviderNameObject FetchIdentityProviderById(Guid providerId)
    {
        try
        {
            return Sync(CallAsync<ProviderNameObject>(HttpMethod.Get, "api/remedy/providers/" + providerId, bearer: Bearer));
        }
        catch (Exception e) when (CallFailed(e))
        {
            Log.Warn($"Identity provider '{providerId}' could not be fetched: {e.Message}");
            return null;
        }
    }

    public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider identityProvider)
    {
        var response = await LoginAsync(await identityProvider.GetLatestProviderDataContractAsync().ConfigureAwait(false)).ConfigureAwait(false);
        _tokenProvider.ClaimsToken = response.ClaimsToken;
        return response;
    }

    /// <summary>A new claims token (not stored); a second factor needed is an IOErrorMessageException with HttpMultiFactorAuthenticationNeeded.</summary>
    public async Task<PostAuthenticationResponse> AuthenticateAsync(ProviderDataContract providerDataContract)
    {
        try
        {
            return await LoginAsync(providerDataContract).ConfigureAwait(false);
        }
        catch (HttpPreconditionFailedException e)
        {
            var error = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
            if (!error.OtpRequired)
            {
                throw;
            }

            var mfaNeeded = new HttpMultiFactorAuthenticationNeeded(error);
            throw new IOErrorMessageException(mfaNeeded.Message, mfaNeeded);
        }
    }

    /// <summary>A new claims token for the current one with the latest device claims.</summary>
    public async Task<ClaimsToken> RefreshDeviceClaimsAsync() =>
        ToPostAuthenticationResponse(await CallAsync<ClaimsTokenResponse>(HttpMethod.Post, "api/claims/refresh", bearer: Bearer).ConfigureAwait(false)).ClaimsToken;

    /// <summary>A new claims token for the given provider data with the latest device claims.</summary>
    public async Task<ClaimsToken> RefreshDeviceClaimsAsync(ProviderDataContract providerDataContract) =>
        (await LoginAsync(providerDataContract).ConfigureAwait(false)).ClaimsToken;

    /// <exception cref="InvalidClaimsTokenException">the controller refused the claims token</exception>
    public AuthorizationData UpdateEntitlementTokens()
    {
        EntitlementTokensResponse response;
        try
        {
            response = Sync(CallAsync<EntitlementTokensResponse>(HttpMethod.Get, "api/entitlements", bearer: Bearer));
        }
        catch (HttpUnauthorizedException e)
        {
            throw new InvalidClaimsTokenException(e.Message);
        }

        var authorizationData = new AuthorizationData
        {
            Tokens = (response.EntitlementTokens ?? []).Select(token => new EntitlementToken(token)).ToList(),
            MessageOfTheDay = response.MessageOfTheDay,
            ClientSettings = response.ClientSettings,
            Gateways = response.Gateways ?? []
        };
        _tokenProvider.AuthorizationData = authorizationData;
        return authorizationData;
    }

    public bool UpdateVpnCertificate()
    {
        _certificateProvider.VpnCertificate = Sync(UpdateVpnCertificateAsync());
        return _certificateProvider.VpnCertificate != null;
    }

    /// <summary>A VPN certificate protected with a new password.</summary>
    public Task<X509Certificate2> UpdateVpnCertificateAsync() =>
        GetVpnCertificateAsync(Convert.ToBase64String(RandomNumberGenerator.GetBytes(18)));

    public async Task<X509Certificate2> GetVpnCertificateAsync(string clientCertificatePassword)
    {
        var response = await CallAsync<VpnCertificateResponse>(HttpMethod.Post, "api/vpn-certificate",
            new VpnCertificateRequest { Password = clientCertificatePassword }, Bearer).ConfigureAwait(false);
        var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(response.Certificate),
            clientCertificatePassword, X509KeyStorageFlags.Exportable);
        ClientCertificatePassword = clientCertificatePassword;
        return certificate;
    }

    /// <summary>True when the controller announces a next CA; it is kept in the certificate provider.</summary>
    public async Task<bool> DoesNextCaExistAsync()
    {
        var response = await CallAsync<CaCertificateResponse>(HttpMethod.Get, "api/ca").ConfigureAwait(false);
        if (string.IsNullOrEmpty(response.NextCertificate))
        {
            return false;
        }

        _certificateProvider.NextCaCertificate = response.NextCertificate;
        return true;
    }

    /// <summary>The controller's CA certificate (PEM).</summary>
    public async Task<string> GetCaCertificateAsync() =>
        (await CallAsync<CaCertificateResponse>(HttpMethod.Get, "api/ca").ConfigureAwait(false)).Certificate;

    public Task<bool> DoesClaimsTokenNeedRefreshAsync(ITokenProvider tokenProvider) =>
        NeedsRefreshAsync(tokenProvider.ClaimsToken?.Token);

    public Task<bool> DoesEntitlementTokenNeedsRefreshAsync(ITokenProvider tokenProvider, EntitlementToken entitlementToken) =>
        NeedsRefreshAsync(entitlementToken?.Token);

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider identityProvider)
    {
        try
        {
            var request = new LoginRequest { ProviderData = Sync(identityProvider.GetLatestProviderDataContractAsync()) };
            return Sync(CallAsync<OtpInitializationResponseContract>(HttpMethod.Post, "api/otp/init", request)).ToSeed();
        }
        catch (IOException e)
        {
            throw new IOErrorMessageException(e.Message, e);
        }
        catch (HttpException e)
        {
            Log.Warn($"On-boarding OTP initialization was refused: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError, e.StatusCode);
        }
    }

    /// <summary>
    /// Sends the code (or "push", then waits for the approval until <paramref name="isCanceled"/>)
    /// and stores the claims token it gets. A wrong code is an ErrorMessageException with the
    /// controller's text; a RADIUS re-challenge a RadiusReinitializeException.
    /// </summary>
    public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled)
    {
        var request = new OtpRequest
        {
            ProviderData = await identityProvider.GetLatestProviderDataContractAsync().ConfigureAwait(false),
            Otp = otp,
            RadiusState = (seed as RadiusChallenge)?.State
        };
        var response = ToPostAuthenticationResponse(await SendOtpAsync("api/otp/validate", request, null, isCanceled, default).ConfigureAwait(false));
        _tokenProvider.ClaimsToken = response.ClaimsToken;
        return response;
    }

    /// <summary>The seed of the remedy's OTP for the session's user; false (seed null) when the controller gives none.</summary>
    public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
    {
        try
        {
            otpSeed = Sync(CallAsync<OtpInitializationResponseContract>(HttpMethod.Post, "api/remedy/otp/init",
                new RemedyRequest { ProviderId = providerId }, Bearer)).ToSeed();
            return true;
        }
        catch (Exception e) when (CallFailed(e))
        {
            Log.Warn($"The OTP remedy of {identityProvider} could not be initialized: {e.Message}");
            otpSeed = null;
            return false;
        }
    }

    /// <summary>
    /// Sends a remedy's OTP (typed, FIDO2 assertion, or "push", then waits for the approval until
    /// <paramref name="isCanceled"/> or <see cref="ResetConnection"/>) and stores the new claims token.
    /// A wrong code is an ErrorMessageException with the controller's text; a RADIUS re-challenge a
    /// RadiusReinitializeException; a cancel an OperationCanceledException.
    /// </summary>
    public async Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation otpInfo, Func<bool> isCanceled)
    {
        var reset = _remedyReset.Token;
        var request = new RemedyRequest
        {
            ProviderId = otpInfo.RemedyProperties?.ProviderId ?? Guid.Empty,
            ClaimSuffix = otpInfo.RemedyProperties?.ClaimSuffix,
            Otp = otpInfo.Otp,
            RadiusState = otpInfo.RadiusState,
            ProviderData = otpInfo.SendPassword ? await identityProvider.GetLatestProviderDataContractAsync().ConfigureAwait(false) : null
        };

        ClaimsTokenResponse response;
        try
        {
            response = await SendOtpAsync("api/remedy/otp/validate", request, Bearer, isCanceled, reset).ConfigureAwait(false);
        }
        catch (HttpException e)
        {
            throw new ErrorMessageException(DisplayMessages.InternalError, e.StatusCode);
        }
        catch (Exception e) when (e is IOException or CertificateInvalidException)
        {
            throw new IOErrorMessageException(e.Message, e);
        }

        _tokenProvider.ClaimsToken = new ClaimsToken(response.ClaimsToken);
    }

    /// <summary>
    /// Proves the identity an enter-password remedy asks for (password, signed data, SAML or OIDC
    /// token) and stores the new claims token; false with the error to show otherwise.
    /// </summary>
    public bool ValidateEnterPassword(EnterPasswordInfo enterPasswordInfo, out ErrorMessage errorMessage)
    {
        var providerData = new ProviderDataContract
        {
            Type = enterPasswordInfo.SignedData != null ? CertificateProvider.TypeName
                : enterPasswordInfo.SamlToken != null ? SamlProvider.TypeName
                : enterPasswordInfo.IdToken != null ? OidcProvider.TypeName : CredentialProvider.TypeName,
            Password = enterPasswordInfo.Password,
            SignedData = enterPasswordInfo.SignedData,
            Token = enterPasswordInfo.SamlToken ?? enterPasswordInfo.IdToken
        };
        var request = new RemedyRequest
        {
            ProviderId = enterPasswordInfo.RemedyProperties?.ProviderId ?? Guid.Empty,
            ClaimSuffix = enterPasswordInfo.RemedyProperties?.ClaimSuffix,
            ProviderData = providerData
        };
        try
        {
            var response = Sync(CallAsync<ClaimsTokenResponse>(HttpMethod.Post, "api/remedy/password", request, Bearer));
            _tokenProvider.ClaimsToken = new ClaimsToken(response.ClaimsToken);
            errorMessage = null;
            return true;
        }
        catch (HttpUnauthorizedException e)
        {
            errorMessage = new ErrorMessage(e.Message);
        }
        catch (HttpException e)
        {
            errorMessage = new ErrorMessage(DisplayMessages.InternalError, e.StatusCode);
        }
        catch (Exception e) when (CallFailed(e))
        {
            errorMessage = new ErrorMessage(e.Message);
        }

        Log.Warn($"Enter-password remedy {enterPasswordInfo} was refused: {errorMessage.Message}");
        return false;
    }

    /// <summary>Ends the remedy requests still waiting (e.g. a push); later ones run as usual.</summary>
    public void ResetConnection() => Interlocked.Exchange(ref _remedyReset, new CancellationTokenSource()).Cancel();

    /// <summary>Logs the session (its claims token) out of the controller.</summary>
    public void Logout()
    {
        var token = Bearer;
        if (_client != null && token != null)
        {
            Sync(SendAsync(_client, HttpMethod.Post, "api/logout", bearer: token));
        }
    }

    /// <summary>Forgets the controller session; <see cref="IsInitialized"/> is false afterwards.</summary>
    public void CleanUp()
    {
        IsInitialized = false;
        ClientCertificatePassword = null;
        _client?.Dispose();
        _client = null;
    }

    private HttpClient Client => _client ?? throw new IOException("The controller API is not initialized.");

    private string Bearer => _tokenProvider.ClaimsToken?.Token;

    private async Task<bool> InitializeCoreAsync(ControllerUrl controllerUrl, string caCertificate)
    {
        IsInitialized = false;
        _client?.Dispose();
        _controllerUrl = controllerUrl;
        _caCertificate = caCertificate;
        _client = CreateClient(controllerUrl, ValidateServerCertificate);
        // A first request checks the server certificate against the CA.
        await ReadAsync<CaCertificateResponse>(_client, HttpMethod.Get, "api/ca").ConfigureAwait(false);
        IsInitialized = true;
        return true;
    }

    private async Task<PostAuthenticationResponse> LoginAsync(ProviderDataContract providerDataContract) =>
        ToPostAuthenticationResponse(await CallAsync<ClaimsTokenResponse>(HttpMethod.Post, "api/login",
            new LoginRequest { ProviderData = providerDataContract }).ConfigureAwait(false));

    /// <summary>
    /// Posts a one-time password until the controller answers 200, polling again while it answers 202
    /// (a push not yet approved). A 401 is an ErrorMessageException with the controller's text; a new
    /// RADIUS challenge a RadiusReinitializeException; a cancel an OperationCanceledException.
    /// </summary>
    private async Task<ClaimsTokenResponse> SendOtpAsync(string path, object request, string bearer, Func<bool> isCanceled, CancellationToken reset)
    {
        while (true)
        {
            if (isCanceled?.Invoke() == true || reset.IsCancellationRequested)
            {
                throw new OperationCanceledException("The one-time password check was canceled.");
            }

            HttpStatusCode status;
            string body;
            try
            {
                (status, body) = await SendAsync(Client, HttpMethod.Post, path, request, bearer, reset).ConfigureAwait(false);
            }
            catch (HttpUnauthorizedException e)
            {
                throw new ErrorMessageException(e.Message);
            }

            if (status == HttpStatusCode.OK)
            {
                return Serializer.ToObject<ClaimsTokenResponse>(body);
            }

            // 202: not done yet, a push still waiting or a new RADIUS challenge.
            var pending = Serializer.ToObject<OtpInitializationResponseContract>(body);
            if (pending.Type == "RadiusChallenge")
            {
                throw new RadiusReinitializeException(pending.ResponseMessage);
            }

            await Task.Delay(PushPollInterval, reset).ConfigureAwait(false);
        }
    }

    private async Task<bool> NeedsRefreshAsync(string token) =>
        token == null || (await CallAsync<TokenCheckResponse>(HttpMethod.Post, "api/token-check",
            new TokenCheckRequest { Token = token }).ConfigureAwait(false)).NeedsRefresh;

    private static PostAuthenticationResponse ToPostAuthenticationResponse(ClaimsTokenResponse response) =>
        new(new ClaimsToken(response.ClaimsToken), response.PasswordWarning);

    private string TrustedCaCertificate() =>
        _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert && _certificateProvider.NextCaCertificate != null
            ? _certificateProvider.NextCaCertificate
            : _caCertificate;

    /// <summary>Accepts the server certificate only when it names the host and chains to the trusted CA.</summary>
    private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        if (certificate == null || errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            _refusal = ($"The controller's certificate does not belong to '{_controllerUrl?.Host}'.", false);
            return false;
        }

        var trusted = TrustedCaCertificate();
        if (string.IsNullOrEmpty(trusted))
        {
            _refusal = ("No CA certificate to trust the controller with.", true);
            return false;
        }

        using var ca = X509Certificate2.CreateFromPem(trusted);
        using var server = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        using var customChain = new X509Chain();
        customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        customChain.ChainPolicy.CustomTrustStore.Add(ca);
        customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (customChain.Build(server))
        {
            return true;
        }

        var statuses = customChain.ChainStatus.Select(status => status.Status).ToList();
        var invalidCa = statuses.Any(status => status is X509ChainStatusFlags.UntrustedRoot or X509ChainStatusFlags.PartialChain
            or X509ChainStatusFlags.NotSignatureValid);
        _refusal = ($"The controller's certificate was refused ({string.Join(", ", statuses)}).", invalidCa);
        return false;
    }

    private static HttpClient CreateClient(ControllerUrl controllerUrl, RemoteCertificateValidationCallback validate)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = validate, AllowTlsResume = false }
        };
        var client = new HttpClient(handler) { BaseAddress = controllerUrl.Url, Timeout = RequestTimeout };
        // A new connection per request: each one checks the server certificate against the CA in force.
        client.DefaultRequestHeaders.ConnectionClose = true;
        client.DefaultRequestHeaders.Add(ApiVersionHeader, ApiVersion);
        return client;
    }

    private Task<T> CallAsync<T>(HttpMethod method, string path, object body = null, string bearer = null) =>
        ReadAsync<T>(Client, method, path, body, bearer);

    private async Task<T> ReadAsync<T>(HttpClient client, HttpMethod method, string path, object body = null, string bearer = null) =>
        Serializer.ToObject<T>((await SendAsync(client, method, path, body, bearer).ConfigureAwait(false)).Body);

    /// <summary>Sends a request; a 2xx answer gives its status and body, any other one throws.</summary>
    private async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpClient client, HttpMethod method, string path,
        object body = null, string bearer = null, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body != null)
        {
            request.Content = new StringContent(Serializer.ToJson(body), Encoding.UTF8, "application/json");
        }

        if (bearer != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }

        HttpResponseMessage response;
        _refusal = default;
        try
        {
            response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException e) when (e.InnerException is AuthenticationException)
        {
            var (message, invalidCa) = _refusal;
            throw new CertificateInvalidException(message ?? e.Message, invalidCa, e);
        }
        catch (HttpRequestException e)
        {
            throw new IOException(e.Message, e);
        }
        catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            throw new IOException("The controller did not answer in time.", e);
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var code = (int)response.StatusCode;
            if (code is >= 200 and < 300)
            {
                return (response.StatusCode, text);
            }

            var message = string.IsNullOrWhiteSpace(text) ? $"HTTP {code} {response.ReasonPhrase}" : text;
            throw code switch
            {
                303 => new HttpSeeOtherException(message),
                401 => new HttpUnauthorizedException(message),
                402 => new HttpLicenseException(message),
                406 => new HttpNotAcceptableException(message),
                412 => new HttpPreconditionFailedException(text),
                500 => new HttpInternalServerError(message),
                _ => new HttpException(code, message)
            };
        }
    }

    private static async Task<T> WithApiVersionCheck<T>(Func<Task<T>> call)
    {
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (HttpNotAcceptableException e)
        {
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
    }

    private static T Sync<T>(Task<T> task) => task.GetAwaiter().GetResult();

    /// <summary>A call that failed at the controller, on the way or in its answer.</summary>
    private static bool CallFailed(Exception e) => e is HttpException or IOException or FormatException or CertificateInvalidException;
}
