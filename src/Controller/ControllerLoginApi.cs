/*
 * Runs the first-connect and login sequence against a controller. InitializeController stores the
 * URL, obtains the controller's CA certificate, pins it against the fingerprints supplied with the
 * URL, and fetches the named identity provider. LoginAsync then gets a claims token, exchanges it
 * for entitlement tokens and finally requests a VPN certificate; LoginWithOnBoardingOtpAsync
 * finishes the same chain after a one-time-password challenge. The stored controller URL and
 * identity provider are shared between these calls, and IsOperationValid refuses steps that run
 * before they are set. Failures from the underlying API are turned into ErrorMessageException or
 * IOErrorMessageException with display texts, and many connection, HTTP and parsing failures also
 * raise OnCollectiveFailoverTriggered. When the controller rejects a certificate because of its
 * CA, the API is asked to switch to the next CA certificate and the request is retried once.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// This class abstracts all controller's API operations.
    /// It provides higher-level login and First-Connect operations which belong together
    /// and cannot be separated afterwards
    /// </summary>
    public class ControllerLoginApi : IControllerLoginApi, IDisposable
    {
        /// <summary>
        /// Raised just before rethrowing on connection, HTTP, parsing and API-version failures in
        /// the login, on-boarding, entitlement and VPN steps. Handlers run synchronously on the
        /// failing call, so subscribers act before the caller sees the exception.
        /// </summary>
        public event Action OnCollectiveFailoverTriggered;

        /// <summary>
        /// CleanUp forwards to this API's own CleanUp after clearing the local state.
        /// </summary>
        private IControllerApi _controllerApi;

        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly bool _requireCaCertificateInSystemStorage;
        /// <summary>
        /// Set by SetNewController and cleared by CleanUp; IsOperationValid treats null as "no
        /// controller configured" and throws.
        /// </summary>
        private ControllerUrl _controllerUrl;
        /// <summary>
        /// Set by InitializeController after a successful fetch and overwritten by LoginAsync from
        /// the login data; the entitlement, VPN and on-boarding OTP steps require it to be
        /// non-null.
        /// </summary>
        private IdentityProvider _identityProvider;
        private readonly TimeSpan _dnsResponseTimeout;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="controllerApi">the main controller API. Will not be disposed here</param>
        /// <param name="certificateProvider">Certificate Provider component</param>
        /// <param name="secureStorage">Secure Storage</param>
        /// <param name="tokenProvider">Token Provider</param>
        /// <param name="requireCaCertificateInSystemStorage">whether the CA certificate must be stored on the system keychain</param>
        public ControllerLoginApi(
            IControllerApi controllerApi,
            ICertificateProvider certificateProvider,
            ISecureStorage secureStorage,
            ITokenProvider tokenProvider,
            bool requireCaCertificateInSystemStorage)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
            // The same two seconds serve as the DnsClient query timeout on desktop and as the
            // cancellation delay for the OS resolver on mobile.
            _dnsResponseTimeout = TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Clear any security tokens stored globally.
        /// </summary>
        private void CleanLoginTokens()
        {
            // Both the token provider fields and the certificate provider's tokens are cleared, so
            // the failure handlers in LoginAsync and CleanUp leave no claims or authorization data
            // from a partial login behind.
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// Perform basic checks for correct operation sequence
        /// </summary>
        /// <exception cref="InvalidOperationException">thrown in case of invalid login call sequence</exception>
        private void IsOperationValid(bool checkAll = false)
        {
            // The default form checks only the URL; LoginAsync uses it because it takes the
            // identity provider from its login data. checkAll adds the identity provider check
            // used by the entitlement, VPN and OTP steps.
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");

                // The exception carries no message; the reason is only in the log line above.
                throw new InvalidOperationException();
            }

            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");

                throw new InvalidOperationException();
            }
        }
        public bool IsControllerInitialized()
        {
            // All three must hold: a configured URL, a stored identity provider (assigned by
            // InitializeController after its checks pass, or by LoginAsync), and the API's own
            // initialization flag.
            return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
        }


        /// <summary>
        /// Configure the controller. Retrieve SSL Certificate and return the result.
        /// </summary>
        /// <param name="controllerUrl">URL of the controller</param>
        /// <param name="caFingerprint">optional CA certificate fingerprint from the URL</param>
        /// <param name="identityProviderName">optional identity provider name from the URL</param>
        /// <param name="identityProvider">if identityProviderName is set, the fetched identity provider.</param>
        /// <param name="newCertificate">controller's PEM formatted self-signed certificate</param>
        /// <param name="newCertificateFingerprint">controller's PEM certificate SHA256 fingerprint</param>
        public void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint,
            out IdentityProvider identityProvider, out string newCertificate, out string newCertificateFingerprint)
        {
            // Stays null unless a newly retrieved certificate passes the fingerprint check, so the
            // caller can tell whether a new certificate was pinned.
            newCertificateFingerprint = null;
            // Stores the URL, retrieves the certificate and initializes the API; newCertificate
            // comes back null or empty when the provider returned none or when the next-CA
            // migration path was taken, and then no fingerprint check is done.
            SetNewController(controllerUrl, out newCertificate);
            if (!String.IsNullOrEmpty(newCertificate))
            {
                // A freshly retrieved certificate is accepted only when the URL carried a
                // fingerprint to compare it with; without one the certificate is rejected.
                if (String.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                // Lower-case SHA-256 thumbprint of the PEM text; CheckFingerprints compares
                // case-insensitively, so the case of URL fingerprints does not matter.
                var controllerCertificateFingerprint = newCertificate.GetSha256ThumbprintLower();

                // Checks the current fingerprint first, then the next one; on success
                // newCertificateFingerprint is whichever of the two matched.
                if (!CheckFingerprints(controllerCertificateFingerprint, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
                {
                    // Reset the temporarily saved certificate to avoid unintended scenarios
                    // If the fingerprints check fails, the user will be shown a dialog asking whether to proceed with the non-verified certificate.
                    // Session is prolonged, the final fingerprint check happens during login.
                    newCertificateFingerprint = null;
                    Log.Warn("CA fingerprint does not match the one from the URL. " +
                             $"URL: {caFingerprint}, Controller: {controllerCertificateFingerprint}\n" +
                             $"Full Certificate: {newCertificate}");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                Log.Info("CA fingerprint verified.");
            }

            // Runs whether or not a new certificate was retrieved; an unknown provider name ends
            // in ErrorMessageException from FetchIdentityProvider.
            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info($"Identity Provider {identityProviderName} found.");
            // Assigned only after every earlier step succeeded; a failure leaves the previously
            // stored provider in place even though the URL has already been replaced.
            _identityProvider = identityProvider;
        }

        /// <summary>
        /// Example: controller "AB12", URL "ab12" gives true with the URL value; URL "ff00" and
        /// next "ab12" gives true with "ab12"; next null or empty gives false. A null caFingerprint
        /// just fails the first comparison.
        /// </summary>
        private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint,
            string nextCaFingerprint, out string matchingFingerprint)
        {
            if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            }

            // Set before the test because an out parameter must be assigned on every return; when
            // the result is false the caller discards it.
            matchingFingerprint = nextCaFingerprint;
            return !string.IsNullOrEmpty(nextCaFingerprint) &&
                   caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Set and Initialize new controller URL.
        /// In case the connection is unsecured, the exception is ignored to allow continue the login process.
        /// </summary>
        /// <param name="controllerUrl">new controller URL and headers</param>
        /// <param name="newCertificate">controller certificate</param>
        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            // Stored before any network call, so even when retrieval fails the new URL is the one
            // used in later log lines and checks.
            _controllerUrl = controllerUrl;
            Log.Debug($"HostInfo '{controllerUrl}'");
            
            try
            {
                // A null result means the API is initialized with the certificate provider's
                // existing CaCertificate instead.
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi, _secureStorage, _requireCaCertificateInSystemStorage);
                try
                {
                    _controllerApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException ex)
                {
                    // Cleared so InitializeController does not fingerprint-check a certificate the
                    // API refused.
                    newCertificate = null;
                    // Only a CA-related rejection gets a second chance: if the API can migrate to
                    // the next CA certificate, the method returns normally; otherwise the user
                    // sees the invalid-certificate error.
                    if (!ex.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }

            }
            catch (ApiVersionIncompatibleException ex)
            {
                 newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {ex.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                // Reached when RetrieveCaCertificate itself throws CertificateInvalidException;
                // that call gets no next-CA retry.
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException e)
            {
                // Example: a 404 means the host answered but refused the request, shown as
                // NotAController; a 503 falls through and is shown as InternalError.
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                // Keeps the raw IO message in an IOErrorMessageException so callers can tell
                // connection failures apart from other errors.
                throw new IOErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Fetch the identity provider.
        /// </summary>
        /// <param name="identityProviderName">Identity Provider name</param>
        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                // A null contract means the name is unknown; the ErrorMessageException raised for
                // that is not caught by the HttpException handler and reaches the caller
                // unchanged.
                var contract = _controllerApi.FetchIdentityProviderByName(identityProviderName);
                if (contract == null)
                {
                    Log.Info($"Identity Provider {identityProviderName} could not be found.");
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }

                return IdentityProvider.CreateDefaultProviderFromContract(contract);
            }
            catch (HttpException ex)
            {
                if (ex.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {ex.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                               $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Attempts to login to a controller.
        /// Use the highest level the controller's API returns and combines it with the retrieved entitlement
        /// </summary>
        /// <param name="loginData">login data</param>
        /// <param name="displayMessages">display message</param>
        public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            // Only the URL is required here; the identity provider comes from loginData and
            // replaces whatever InitializeController stored.
            IsOperationValid();

            _identityProvider = loginData.IdentityProvider;
            Log.Info($"Logging in using '{_identityProvider.Name}'.");
            try
            {
                // Order matters: the claims token is obtained first, entitlement tokens are
                // requested with it, and the VPN certificate is requested last.
                await LoginControllerAsync(loginData, displayMessages);

                RetrieveEntitlementToken(loginData);

                UpdateVpnToken();

                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // Each handled failure clears the tokens so that a claims token obtained before a
                // later step failed does not linger.
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ErrorMessageException)
            {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                // Rethrown unchanged so the caller can ask for the OTP using the exception's
                // message and user name and then call LoginWithOnBoardingOtpAsync.
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Second half of on-boarding: validates the OTP against the seed in loginData, then runs
        /// the same entitlement and VPN steps as LoginAsync. Requires the identity provider stored
        /// when LoginAsync started. These handlers raise OnCollectiveFailoverTriggered rather than
        /// calling CleanLoginTokens.
        /// </summary>
        public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
        {
            IsOperationValid(true);

            try
            {
                // isCanceled is passed through to the API so it can stop while waiting.
                PostAuthenticationResponse response = await _controllerApi.ValidateOnBoardingOtpAsync(_identityProvider,
                    loginData.OnBoardingOtpSeed,
                    otp,
                    isCanceled).ConfigureAwait(false);

                // A null response passes a null warning, so no consumable is added.
                AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);

                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // For SAML providers the NoEntitlementException is rethrown as is so the caller
                // can handle a user that is not provisioned; other providers get the display
                // message.
                if (loginData.IdentityProvider is SamlProvider)
                {
                    //On-boarding via SAML does not have to always be provisioned.
                    throw;
                }
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {ex.Message}]");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(e.Message);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException)
            {
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (ArgumentException e)
            {
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + $" ({e.Message})");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Returns the raw contract, which may be null for an unknown name. A CA-related
        /// certificate rejection triggers one retry after migrating to the next CA certificate;
        /// exceptions from that retry are not handled by these catches.
        /// </summary>
        public ProviderNameObject GetProviderDetails(string providerName)
        {
            try
            {
                Log.Info($"Fetching provider details for '{providerName}'.");
                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (CertificateInvalidException ex)
            {
                // Unlike the IO and HTTP cases, a certificate failure here does not raise the
                // failover event.
                if (!ex.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw new IOErrorMessageException(ex.Message);
                }
                return _controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// First login step: gets a claims token for the provider and maps each failure type to the
        /// exception LoginAsync or its caller expects, deciding case by case whether failover is
        /// raised.
        /// </summary>
        private async Task LoginControllerAsync([NotNull] LoginData loginData,
            AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);

            // Clears only the certificate provider's tokens; the token provider fields are left to
            // CleanLoginTokens.
            _certificateProvider.CleanLoginTokens();

            PostAuthenticationResponse response;

            try
            {
                response = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                // ArgumentNullException is an ArgumentException, so this lands in the
                // ArgumentException handler below: failover is raised and the user sees
                // PleaseContactYourAdministrator with the message.
                if (response == null)
                {
                    throw new ArgumentNullException(nameof(response));
                }

                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (CertificateInvalidException ex)
            {
                // A bare rethrow keeps the original exception, which LoginAsync turns into an
                // error message after clearing the tokens.
                if (!ex.InvalidCa || !_controllerApi.MigrateNextCaCertificate())
                {
                    throw;
                }

                // The retry runs inside the catch block, so its exceptions pass through unmapped
                // by the handlers below.
                PostAuthenticationResponse retriedResponse = await _controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                AddPasswordWarningUserActionIfNeeded(loginData, retriedResponse.PasswordWarning);
            }
            catch (HttpSeeOtherException)
            {
                // 303 is a redirect, means that the client request is too old
                throw;
            }
            catch (HttpNotAcceptableException ex)
            {
                // 406 means the client is too old and will not be accepted by any controller.
                // Therefore trigger failover.
                OnCollectiveFailoverTriggered?.Invoke();
                // Wrapped so LoginAsync maps it to ApiIncompatibleError and clears the tokens.
                throw new ApiVersionIncompatibleException(ex.Message, ex);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                // Wrong credentials count as a user error: no failover is raised and the
                // provider's token is discarded before the error is shown.
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                // Discard token if it exists
                _identityProvider.DiscardToken(true);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException ex)
            {
                // The 412 body holds the on-boarding error; OtpRequired turns it into
                // OnBoardingOtpException with the prompt text and user name, otherwise a generic
                // on-boarding failure is shown.
                OnBoardingRestErrorContract onBoardingError = Serializer.ToObject<OnBoardingRestErrorContract>(ex.Body);
                if (onBoardingError.OtpRequired)
                {
                    throw new OnBoardingOtpException
                    {
                        OtpMessage = onBoardingError.OtpMessage,
                        Username = onBoardingError.Username
                    };
                }
                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + onBoardingError.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException ex)
            {
                // Cryptographic errors are shown with their own message and do not raise failover.
                throw new ErrorMessageException(ex.Message);
            }
            catch (ArgumentException e)
            {
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + $" ({e.Message})");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Adds a password-warning consumable only when the controller sent a warning; a null
        /// contract adds nothing.
        /// </summary>
        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData,
            PasswordWarningContract passwordWarning)
        {
            if (passwordWarning != null)
            {
                loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message,
                    passwordWarning.Expires));
            }
        }

        /// <summary>
        /// Try to retrieve an entitlement token using the claims token once previously acquired.
        /// </summary>
        /// <exception cref="ErrorMessageException">if the token retrieval fails in some other way</exception>
        /// <exception cref="NoEntitlementException">No entitlement matches the claims</exception>
        private void RetrieveEntitlementToken(LoginData loginData)
        {
            // Needs both the URL and the identity provider, since the entitlement request is made
            // for the logged-in provider.
            IsOperationValid(true);
            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                // A response with zero tokens is treated as no entitlement rather than as success.
                var mainAuthorization = _controllerApi.UpdateEntitlementTokens();
                if (mainAuthorization.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    UpdateLoginData(loginData, mainAuthorization);
                    return;
                }

                Log.Info("No entitlement token could be retrieved during login.");
                // No handler below catches this, so it reaches LoginAsync or
                // LoginWithOnBoardingOtpAsync, which decide how to present it.
                throw new NoEntitlementException();
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                          $" Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpLicenseException e)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                OnCollectiveFailoverTriggered?.Invoke();
                // Listed ahead of the general HttpException handler so a license limit gets its
                // own message together with the status code.
                throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(e.Message);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
            catch (InvalidClaimsTokenException ex)
            {
                // An invalid claims token is reported without raising failover.
                Log.Warn("Claims token update failed: " + ex.Message);
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Process server response and update login data stuctures accordingly.
        /// </summary>
        /// <param name="loginData">login specific data</param>
        /// <param name="authorizationData">servers login response</param>
        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                // The message of the day becomes a full-screen consumable labelled with the
                // controller's host name.
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host,
                    authorizationData.MessageOfTheDay));
            }

            // Possible, not sure if null is send over or if the field is omitted in json response
            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        /// <summary>
        /// Update VPN certificate. After this call, the request can be delegated to another controller.
        /// </summary>
        private void UpdateVpnToken()
        {
            IsOperationValid(true);
            try
            {
                Log.Info("Updating vpn certificate.");
                // A false result becomes LoginFailed; that ErrorMessageException is not caught by
                // the IO or HTTP handlers below.
                if (_controllerApi.UpdateVpnCertificate())
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                    return;
                }

                Log.Info("Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                          $" Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(e.Message);
            }
        }

        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            // Uses the currently stored identity provider, which LoginAsync sets from its login
            // data before any OTP prompt.
            return _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
        }

        /// <summary>
        /// Checked at runtime on each access, so a single build picks the right resolver per
        /// platform.
        /// </summary>
        private static bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

        /// <summary>
        /// Determines whether the instance's DNS query succeeded within the configured response timeout and returns true if
        /// a response was received, false otherwise.
        /// </summary>
        public async Task<bool> IsDnsResponsive()
        {
            // Mobile goes through the OS resolver; other platforms query DnsClient directly with
            // caching off so the answer reflects the resolver's current state.
            if (IsMobile)
            {
                return await HandleMobileIsDnsResponsive();
            }
            try
            {
                var lookup = new LookupClient();
                // An unset controller URL throws here, and the catch-all below turns that into
                // false.
                var question = new DnsQuestion(_controllerUrl.Url.Host, QueryType.A);
                var options = new DnsQueryAndServerOptions
                {
                    UseCache = false,
                    Timeout = _dnsResponseTimeout
                };

                // Success means only that QueryAsync completed without throwing; the records in
                // the answer are not inspected.
                await lookup.QueryAsync(question, options);
                return true;
            }
            catch (Exception ex)
            {
                // Every failure, including a timeout, is reported as false rather than thrown.
                Log.Debug("DNS lookup failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Handles checking whether a DNS response is received for a given host on mobile platforms (Android and iOS) using
        /// the underlying OS resolver instead of the non-OS level DNS API, this checks whether the DNS response resolves
        /// within a given timeout.
        /// </summary>
        /// <returns>True if resolved, false otherwise</returns>
        private async Task<bool> HandleMobileIsDnsResponsive()
        {
            // No configured controller or an empty host counts as unresponsive.
            var host = _controllerUrl?.Url?.Host;
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            try
            {
                // The token source cancels the lookup after the timeout; the resulting
                // cancellation exception is caught below and reported as false.
                using var timeoutCts = new CancellationTokenSource(_dnsResponseTimeout);
                var addresses = await Dns.GetHostAddressesAsync(host, timeoutCts.Token).ConfigureAwait(false);
                // A lookup that completes with no addresses also counts as unresponsive.
                return addresses != null && addresses.Length > 0;
            }
            catch (Exception ex)
            {
                Log.Debug($"DNS resolution failed for host '{host}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clean up before log-out. Just call this, cleanup errors should be handled in the function itself.
        /// </summary>
        public void CleanUp()
        {
            // Tokens are cleared first, then the shared state, then the API; afterwards
            // IsOperationValid throws until InitializeController is called again.
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }

        public void Dispose()
        {
            CleanUp();
        }
    }
}
