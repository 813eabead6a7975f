/*
 * Runs the client's exchange with a controller as a polled state machine. Once the controller
 * retry timer allows, ProcessAsync calls InternalProcessAsync, which works through a fixed order
 * of steps: API initialization, claims refresh or authentication, VPN certificate fetch,
 * entitlement renewal, next-CA check, and periodic device-claims refresh. The private
 * _tokenUpdateStatus carries state between passes. It is advanced both by these steps and by
 * callbacks given to user-action consumables, such as the MFA and token renewal flows. Most
 * failures are logged and leave the retry timer running, but an HTTP Not Acceptable response is
 * rethrown as ApiVersionIncompatibleException.
 */
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Request;
using Shared.Client.Logic.Components.Controller.Response;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;

using Shared.Client.Logic.Exceptions;

using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

public class ControllerLogic
{
    /// <summary>
    /// Invoked only from the MFA consumable's logout callback, with false and an internal-error
    /// message.
    /// </summary>
    public event LogoutDelegate? OnLogout;
    public event RefreshSelectedProfileDelegate? OnRefreshSelectedProfile;
    public event Action? OnCollectiveFailoverTriggered;

    private readonly ControllerUrl _controllerUrl;
    private readonly IdentityProvider _identityProvider;
    private ProviderHandler? _providerHandler;
    /// <summary>
    /// Starts at NoUpdate, the enum default, so the claims and entitlement steps stay idle until
    /// something moves it into one of their states.
    /// </summary>
    private TokenUpdateStatus _tokenUpdateStatus;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly RetryTimer _controllerRetryTimer;
    private readonly RetryTimer _updateDeviceClaimsRetryTimer;
    private readonly ControllerApi _controllerApi;
    private readonly ISiteStatusProvider _siteStatusProvider;

    /// <summary>
    /// Starts true so the first pass with an initialized API and a claims token looks for a next
    /// CA. It is cleared before each check and set again by every new claims token.
    /// </summary>
    private bool _checkNextCaCertificate = true;

    public ControllerLogic(
        ControllerUrl controllerUrl,
        IdentityProvider identityProvider,
        ControllerApi controllerApi,
        UserActionLifeCycleLogic userActionLifeCycleLogic,
        ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider,
        ISiteStatusProvider siteStatusProvider,
        int updateDeviceClaimsFrequencySeconds)
    {
        _controllerUrl = controllerUrl;
        _identityProvider = identityProvider;
        _controllerApi = controllerApi;
        _siteStatusProvider = siteStatusProvider;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _tokenProvider = tokenProvider;
        // Both token kinds start as Valid; within this class, only the next-CA check downgrades
        // them.
        _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
        // Starts Inactive. ProcessAsync restarts it with Normal behavior at the start of every
        // attempt and resets it only after a fully successful pass.
        _controllerRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive);
        // Device claims run on their own timer, independent of the controller retry timer.
        _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds, RetryTimer.Behavior.Normal);
        _certificateProvider = certificateProvider;
    }

    public void Dispose()
    {
        // Logout runs on a worker task and is waited on for at most three seconds, so a slow
        // controller cannot stall disposal. Its errors are only logged, and CleanUp runs whether
        // or not logout has finished.
        Task.Run(() =>
        {
            try
            {
                Log.Info("Logging out from controller.");
                _controllerApi.Logout();
                Log.Debug("Logout successful.");
            }
            catch (Exception exception)
            {
                Log.Info($"Logout failed. Reason: {exception.Message}");
            }
        }).Wait(TimeSpan.FromSeconds(3));

        Log.Debug("Cleaning up controller API.");
        _controllerApi.CleanUp();
    }

    public void ResetRetryTimer()
    {
        Log.Info("Network should be back up. Let's reset the controller retry timer.");
        // Leaves the timer in the same state a successful pass does.
        _controllerRetryTimer.Reset();
    }

    /// <summary>
    /// UpdateClaimsToken triggers authentication, UpdateEntitlement starts a
    /// TokenRenewalConsumable, and RefreshClaimsToken refreshes claims with provider data.
    /// TokenRenewalOngoing and WaitingForMfa pause those steps until a consumable callback moves
    /// the state on.
    /// </summary>
    private enum TokenUpdateStatus
    {
        NoUpdate,
        UpdateEntitlement,
        UpdateClaimsToken,
        StartTokenRenewal,
        TokenRenewalOngoing,
        RefreshClaimsToken,
        WaitingForMfa
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // Returns without any work until the retry timer allows another attempt.
        if (!_controllerRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        try
        {
            // The timer is restarted before the work so that any exception leaves it running and
            // the next attempt must wait; only the Reset after a complete pass clears it.
            _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

            await InternalProcessAsync(currentTime);

            _controllerRetryTimer.Reset();
        }
        catch (CertificateInvalidException exception) when (exception.InvalidCa)
        {
            // An invalid-CA error toggles between CAs. If the next CA was being tried, fall back
            // to the old one; otherwise try the next CA on the following attempt.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                // This happens in two cases:
                // 1. Controller 'A' to controller 'B' controller switch. 'A' has one CA + server certificate
                //    but server certificate is replaced by 'B' CA.
                // 2. Controller's CA qualification rolling upgrade.
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {exception.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            }
            else
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {exception.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
        }
        catch (HttpNotAcceptableException exception)
        {
            // This is the only caught error that propagates to the caller, wrapped as an API
            // version mismatch.
            throw new ApiVersionIncompatibleException(exception.Message, exception);
        }
        catch (IOErrorMessageException exception)
        {
            // The MFA path in InternalProcessAsync rethrows this type after starting the MFA
            // dialog, so that pass ends up logged here as a rejection.
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {exception.Message}");
        }
        catch (HttpInternalServerError exception)
        {
            Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {exception.Message}");
        }
        catch (HttpException exception)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {exception.Message}");
        }
        catch (IOException exception)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {exception.Message}");
        }
        catch (FormatException exception)
        {
            Log.Error($"JSON parsing error. {exception}");
        }
    }

    private void InitializeProviderHandler()
    {
        // Creates the handler once and reuses it; both initialization and the UI-action path call
        // this.
        if (_providerHandler == null)
        {
            _providerHandler = _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
        }
    }

    private async Task InternalProcessAsync(Time currentTime)
    {
        // Initialization needs both a URL and a CA certificate. Until it succeeds, every later
        // step except the device-claims refresh stays idle because each checks IsInitialized.
        if (ShouldInitialize())
        {
            InitializeProviderHandler();

            await _controllerApi.InitializeAsync(_controllerUrl, _identityProvider, _providerHandler);
        }

        if (ShouldRefreshClaimsToken())
        {
            var providerDataContract = await _identityProvider.GetLatestProviderDataContractAsync();

            // Moving to UpdateEntitlement lets the entitlement step later in this same pass run,
            // provided the claims token is still Valid.
            _tokenProvider.ClaimsToken = await _controllerApi.RefreshDeviceClaimsAsync(providerDataContract);
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }

        if (ShouldUpdateClaimsToken())
        {
            // For a UI-requiring provider that can do browser login, the state becomes
            // StartTokenRenewal. Authentication below still runs in this pass, and on success it
            // overwrites that state with UpdateEntitlement.
            if (_identityProvider.RequireUiAction && _identityProvider.CanBrowserLogin())
            {
                Log.Debug("Starting token renewal");
                UpdateOrRenewClaimsToken();
            }

            if (_identityProvider.RequireUiAction)
            {
                InitializeProviderHandler();
            }

            var providerDataContract = await _identityProvider.GetLatestProviderDataContractAsync();

            try
            {
                // On success, HandleNewClaimsToken sets UpdateEntitlement, so entitlement renewal
                // can follow within this pass.
                var postAuthenticationResponse = await _controllerApi.AuthenticateAsync(providerDataContract);

                _tokenProvider.ClaimsToken = postAuthenticationResponse.ClaimsToken;

                HandleNewClaimsToken(postAuthenticationResponse);
            }
            catch (IOErrorMessageException ioError) when (ioError.Exception is HttpMultiFactorAuthenticationNeeded { OnBoardingRestErrorContract: not null } mfaError)
            {
                // Only an MFA error that carries an onboarding contract is handled here. The MFA
                // dialog is started, then the exception is rethrown so the remaining steps are
                // skipped and ProcessAsync logs it.
                await HandleLoginMfaAsync(mfaError.OnBoardingRestErrorContract);

                throw;
            }
        }

        if (ShouldUpdateVpnCertificate())
        {
            // Fetched when the certificate is missing or a VPN-cert force update is set, but never
            // while renewal or MFA is pending or the claims token is Expired.
            _certificateProvider.VpnCertificate = await _controllerApi.UpdateVpnCertificateAsync();
        }

        if (ShouldUpdateEntitlementToken())
        {
            await InitiateTokenRenewalAsync();
        }

        if (ShouldCheckNextCaCertificate())
        {
            // Cleared before the awaits, so a failing check is not repeated until a new claims
            // token re-arms it.
            _checkNextCaCertificate = false;

            if (await _controllerApi.DoesNextCaExistAsync())
            {
                Log.Info("Received a new CA certificate on the Controller. Updating the certificates.");

                _certificateProvider.CaCertificate = await _controllerApi.GetCaCertificateAsync();

                // The VPN certificate is re-fetched only when the API holds a client certificate
                // password.
                if (_controllerApi.ClientCertificatePassword != null)
                {
                    _certificateProvider.VpnCertificate = await _controllerApi.GetVpnCertificateAsync(_controllerApi.ClientCertificatePassword);
                }

                if (_tokenProvider.ClaimsToken != null && await _controllerApi.DoesClaimsTokenNeedRefreshAsync(_tokenProvider))
                {
                    // An Expired claims token also blocks the VPN certificate, entitlement and
                    // device-claims steps.
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                }

                if (_tokenProvider.EntitlementTokens != null)
                {
                    foreach (var entitlementToken in _tokenProvider.EntitlementTokens)
                    {
                        // A single token needing refresh clears validity for all entitlement
                        // tokens, so the loop stops at the first hit.
                        if (await _controllerApi.DoesEntitlementTokenNeedsRefreshAsync(_tokenProvider, entitlementToken))
                        {
                            _tokenProvider.ClearEntitlementTokensValidity();
                            break;
                        }
                    }
                }
            }
        }

        // Unlike the other steps, this one does not check IsInitialized. It depends only on site
        // suspension, claims validity and its own timer.
        if (ShouldUpdateDeviceClaims(currentTime))
        {
            Log.Info("Updating device claims.");

            try
            {
                _tokenProvider.ClaimsToken = await _controllerApi.RefreshDeviceClaimsAsync();
            }
            catch (Exception exception)
            {
                // Restarting the timer makes the next try wait a full interval. The exception
                // still propagates, so ProcessAsync logs it and keeps the controller retry timer
                // running.
                _updateDeviceClaimsRetryTimer.RestartTimer(currentTime);

                Log.Error($"Updating device claims on controller '{_controllerUrl}' has failed. Next attempt will be in {_updateDeviceClaimsRetryTimer.TimePassed(currentTime).TotalSeconds:0} seconds. Reason: {exception.Message}");
                throw;
            }

            _updateDeviceClaimsRetryTimer.Reset();
        }
    }

    private void UpdateOrRenewClaimsToken()
    {
        // Because it might be secondary start-up to controller we need to use Renewal/UpdateClaims to update claims.
        // User needs to have valid claims to login to client.
        _tokenUpdateStatus = _identityProvider.RequireUiAction
            ? TokenUpdateStatus.StartTokenRenewal
            : TokenUpdateStatus.UpdateClaimsToken;
    }

    /// <summary>
    /// Parks the state in WaitingForMfa, which blocks the VPN certificate step and matches no other
    /// step. A successful MFA result goes through HandleNewClaimsToken, and expiry returns the
    /// state to UpdateClaimsToken. The other two callbacks raise OnLogout or
    /// OnCollectiveFailoverTriggered.
    /// </summary>
    private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
    {
        Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");

        _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;

        // Clearing active/passive request since we need to show an dialog for MFA authentication.
        _userActionLifeCycleLogic.TokenRenewalResult(null);

        await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(
            onBoardingRestErrorContract.OtpMessage,
            HandleNewClaimsToken,
            HandleAuthenticationForMfaExpired,
            () => OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError)),
            () => OnCollectiveFailoverTriggered?.Invoke()
        ));
    }

    private void HandleAuthenticationForMfaExpired()
    {
        // The next pass authenticates again from the start.
        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
    }

    private void HandleNewClaimsToken(PostAuthenticationResponse authResponse)
    {
        // Without a warning, pending password-expiration requests are removed; with one, a warning
        // consumable is shown. Either way the state moves to UpdateEntitlement and the next-CA
        // check is re-armed.
        if (authResponse.PasswordWarning == null)
        {
            _userActionLifeCycleLogic.RemoveRequests(typeof(PasswordExpirationAction));
        }
        else
        {
            // Blocks until the consumable completes, because this method is also passed to
            // RenewalMfaConsumable as a synchronous callback.
            _userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires)).GetAwaiter().GetResult();
        }

        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        _checkNextCaCertificate = true;
    }

    private bool ShouldInitialize()
    {
        return !_controllerApi.IsInitialized
               && _controllerUrl != null
               && _certificateProvider.CaCertificate != null;
    }

    private bool ShouldRefreshClaimsToken()
    {
        if (!_controllerApi.IsInitialized || _identityProvider == null)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
    }

    private bool ShouldUpdateClaimsToken()
    {
        if (!_controllerApi.IsInitialized || _identityProvider == null)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
    }

    private bool ShouldUpdateEntitlementToken()
    {
        // Renewal needs a Valid claims token, so an Expired token from the next-CA check holds it
        // back.
        if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
    }

    private bool TokenRenewalOngoingOrWaitingForMfa()
    {
        // TokenRenewalOngoing - client is using slow path to verify entitlements.
        // WaitingForMfa - client has MFA requirement on login. Waiting for MFA to complete.
        return _tokenUpdateStatus is TokenUpdateStatus.TokenRenewalOngoing or TokenUpdateStatus.WaitingForMfa;
    }

    private bool ShouldUpdateVpnCertificate()
    {
        if (_controllerApi.IsInitialized &&
            (_certificateProvider.VpnCertificate == null ||
             _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) &&
            _tokenProvider.ClaimsToken != null &&
            _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
            !TokenRenewalOngoingOrWaitingForMfa())
        {
            return true;
        }

        return false;
    }

    private bool ShouldCheckNextCaCertificate()
    {
        if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
        {
            return false;
        }

        return _checkNextCaCertificate;
    }

    private bool ShouldUpdateDeviceClaims(Time time)
    {
        return !_siteStatusProvider.Suspended &&
               _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
               _updateDeviceClaimsRetryTimer.HasTimedOut(time);
    }

    public void ResetDeviceClaimUpdateTimer()
    {
        // The same reset that follows a successful device-claims refresh.
        _updateDeviceClaimsRetryTimer.Reset();
    }

    private async Task InitiateTokenRenewalAsync()
    {
        // Set before consuming so the VPN step stays blocked. The callback moves the state to
        // UpdateClaimsToken, which makes the next pass authenticate again.
        _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;

        await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
    }
}
