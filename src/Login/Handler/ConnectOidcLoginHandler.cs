/*
 * Drives an OIDC sign-in on top of the shared login handler. Each HandleInputAsync call first
 * makes sure provider details are loaded. It then either tries to log in with tokens the provider
 * already holds or starts a provider handler to renew them. The provider handler answers through
 * HandleHandlerInput, which sets _tryProviderLogin and completes the pending task with
 * NeedsProcessing, so the caller runs HandleInputAsync again to validate the new tokens. The
 * fields carry this state between calls, and CleanUp, which Finish runs, frees the handler and
 * clears _tryProviderLogin.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectOidcLoginHandler(
    ISecureStorage secureStorage,
    IActionCenter actionCenter,
    AppSettings appSettings,
    IControllerLoginApi loginApi,
    LoginData loginData,
    ProviderHandlerFactory providerHandlerFactory,
    OidcProvider oidcProvider
) : ConnectLoginHandler<ExternalLoginAction>(actionCenter, appSettings, loginApi, loginData)
{
    /// <summary>
    /// Pending provider handler, or null when none is running; non-null together with
    /// LoginInProgress means the next input is treated as a retry rather than a fresh start.
    /// </summary>
    private ProviderHandler? _providerHandler;
    /// <summary>
    /// Set once the provider handler has answered; the next HandleInputAsync then validates that
    /// answer and resets the attempt if the login still fails.
    /// </summary>
    private bool _tryProviderLogin;
    /// <summary>
    /// Passed to Retry and RenewToken; it is only assigned when the action asks to switch user, so
    /// it keeps true for later attempts by this instance.
    /// </summary>
    private bool _switchUser;
    /// <summary>
    /// True while RenewToken runs and, unless it returned true, for about one second afterwards;
    /// while set, input never takes the retry path.
    /// </summary>
    private bool _blockRetry;

    protected override void HandleCancel(ExternalLoginAction action)
    {
        // Cancel does nothing while a provider answer is being processed or when no login runs;
        // otherwise the pending handler is dropped and input is requested again.
        if (_tryProviderLogin || !action.LoginInProgress)
        {
            return;
        }

        CleanProviderHandler();
        action.LoginInProgress = false;
        RequestNewInput(action);
    }

    protected override void DefaultActionData(ExternalLoginAction action)
    {
        try
        {
            // The refresh token is stored as JSON per provider name; a null result leaves Username
            // and RefreshToken null, and a FormatException skips the assignments below, including
            // Provider, with only a warning logged.
            var refreshTokenObj = OidcRefreshToken.CreateFromJson(secureStorage.FetchOidcRefreshToken(oidcProvider.Name));
            action.Username = refreshTokenObj?.Username;
            action.Provider = oidcProvider.Name;
            oidcProvider.RefreshToken = refreshTokenObj?.RefreshToken;
        }
        catch (FormatException)
        {
            Log.Warn("Stored RefreshToken not properly formatted.");
        }
    }

    protected override void CleanUp(ExternalLoginAction action)
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
        _tryProviderLogin = false;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        // Auto-login needs both the caller's permission and the AutoSaml setting.
        return allowAutoLogin && AppSettings.AutoSaml;
    }

    /// <summary>
    /// Nothing to clear beyond the ErrorMessage the base class resets before processing.
    /// </summary>
    protected override void RemoveErrorMessages(ExternalLoginAction action)
    {
    }

    /// <summary>
    /// Requests input with authenticating set, which RequestNewInput lets through while
    /// AutoLoginOngoing is true; every caller rethrows right after, so the failure reaches
    /// AutoLoginAsync.
    /// </summary>
    private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
    {
        action.AutoLoginOngoing = true;
        RequestNewInput(action, true);
    }

    protected override async Task HandleInputAsync(ExternalLoginAction action)
    {
        try
        {
            if (!oidcProvider.HasTokens)
            {
                ProviderNameObject providerObject = FetchProviderDetails();
                oidcProvider.UpdateDetails(providerObject);
            }
        }
        catch (IOErrorMessageException ex)
        {
            action.ErrorMessage = ex.ErrorMessage;

            // Outside auto-login an I/O failure keeps its message and processing goes on; during
            // auto-login it is rethrown.
            if (AutoLoginOngoing)
            {
                HandleExceptionsThatCanBeRetried(action);
                throw;
            }
        }
        catch (ErrorMessageException ex)
        {
            action.ErrorMessage = ex.ErrorMessage;
            RequestNewInput(action);
            return;
        }
        catch (Exception ex)
        {
            // Any other failure is shown as a generic internal error and input is requested again.
            Log.Warn($"Failed to download additional provider details: '{ex.Message}'");
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            RequestNewInput(action);
            return;
        }

        // Switching user drops the stored and in-memory refresh token and the prefilled username;
        // the action flag is reset so this runs once per request.
        if (action.SwitchUser)
        {
            oidcProvider.RefreshToken = null;
            action.Username = null;
            secureStorage.RemoveOidcRefreshToken(oidcProvider.Name);
            _switchUser = action.SwitchUser;
            action.SwitchUser = false;
        }

        // Retry path: a handler from an earlier RenewToken exists, its login is in progress and
        // its answer has not arrived; input is requested before Retry and again if Retry fails.
        if (!_blockRetry && _providerHandler is not null && action.LoginInProgress && !_tryProviderLogin)
        {
            // Renew token has been tried once before, must be in waiting state
            RequestNewInput(action);
            try
            {
                ((OidcHandler)_providerHandler).Retry(_switchUser, action.LiveAppInstance);
            }
            catch (ErrorMessageException ex)
            {
                Log.Warn($"OIDC retry failed '{ex.Message}'");
                action.ErrorMessage = ex.ErrorMessage;
                RequestNewInput(action);
            }
        }
        else
        {
            Log.Debug($"providerHandler is null: {_providerHandler == null}");
            // ValidateLoginAsync runs before the other checks, so existing tokens are tried even
            // while a handler exists. On success it has already called Finish, whose CleanUp
            // clears _tryProviderLogin, so neither branch below runs. A new provider flow starts
            // only when no handler exists and no answer is pending.
            if (!await ValidateLoginAsync(action) && !_tryProviderLogin && _providerHandler is null)
            {
                // There could be an error message waiting to be consumed
                if (action.ErrorMessage.HasError() && !action.AutoLoginOngoing)
                {
                    // A validation error is shown instead of starting the provider, except during
                    // auto-login, where the provider flow still starts.
                    RequestNewInput(action);
                    return;
                }

                // Just start the login handler if the token for some reason is still not available
                action.LoginInProgress = true;
                // The retry path casts this handler to OidcHandler.
                _providerHandler = providerHandlerFactory.CreateProviderHandler(oidcProvider);

                try
                {
                    // While set, a nested HandleInputAsync started through the RenewToken callback
                    // cannot take the retry path.
                    _blockRetry = true;
                    // True means tokens were obtained at once: the handler is freed and the login
                    // validated directly; if that fails, the attempt is marked as not in progress
                    // and falls through to the input request.
                    if (_providerHandler.RenewToken(() => HandleHandlerInput(action), action.LiveAppInstance,
                            _switchUser, AutoLoginOngoing))
                    {
                        _blockRetry = false;
                        CleanProviderHandler();
                        if (await ValidateLoginAsync(action))
                        {
                            return;
                        }

                        action.LoginInProgress = false;
                    }

                    // Using Task Delay to avoid invoking HandleHandlerInput from handlerLogic.RenewToken
                    // (which can end up re-instantiating TaskCompletionSource and creating a race condition for _TaskSource)
                    Task.Delay(1000).ContinueWith(_ => _blockRetry = false, TaskScheduler.Default);

                    // Clear username if no refresh token is available
                    if (string.IsNullOrEmpty(oidcProvider.RefreshToken))
                    {
                        action.Username = null;
                    }
                }
                catch (IOErrorMessageException ex)
                {
                    Log.Warn($"OIDC login failed '{ex.Message}'");
                    action.ErrorMessage = ex.ErrorMessage;
                    // The handler that failed is freed, so the next input starts a new one.
                    CleanProviderHandler();

                    if (AutoLoginOngoing)
                    {
                        HandleExceptionsThatCanBeRetried(action);
                        throw;
                    }

                    // Outside auto-login the whole attempt is reset.
                    action.LoginInProgress = false;
                    action.Username = null;
                }
                catch (ErrorMessageException ex)
                {
                    // Any other error resets the attempt, also during auto-login, and is not
                    // rethrown.
                    Log.Warn($"OIDC login failed '{ex.Message}'");
                    action.ErrorMessage = ex.ErrorMessage;

                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }

                // Reached by every path of the start branch that neither returned nor rethrew;
                // during auto-login RequestNewInput drops this request because authenticating is
                // false.
                RequestNewInput(action);
            }
            else if (_tryProviderLogin)
            {
                // Clear user input
                action.LoginInProgress = false;
                action.Username = null;
                _tryProviderLogin = false;

                // The provider answered but the login still failed; without a specific error the
                // user is told to contact the administrator.
                if (!action.ErrorMessage.HasError())
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                }

                CleanProviderHandler();
                oidcProvider.DiscardToken();

                RequestNewInput(action);
            }
        }
    }

    /// <summary>
    /// Callback given to RenewToken: frees the handler, sets _tryProviderLogin and completes the
    /// pending task with NeedsProcessing, so the caller's next ProcessAsync validates the tokens.
    /// </summary>
    private void HandleHandlerInput(ExternalLoginAction action)
    {
        _tryProviderLogin = true;
        action.LoginInProgress = false;
        CleanProviderHandler();
        RequestNewInput(action, true);
        RequireProcessing();
    }

    private void CleanProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }

    /// <summary>
    /// Returns true once Finish has run with LoggingIn or OnBoardingOtp; returns false with the
    /// reason in action.ErrorMessage, or with the message untouched when tokens are missing.
    /// </summary>
    private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
    {
        if (!oidcProvider.HasTokens)
        {
            Log.Debug("OIDC tokens missing, don't try logging in yet.");

            // We don't have access token as result of the outdated authentication
            return false;
        }

        try
        {
            await LoginAsync();
            Finish(LoginState.LoggingIn);
            return true;
        }
        catch (OnBoardingOtpException ex)
        {
            // The OTP message is kept even if seeding below fails.
            LoginData.OnBoardingOtpMessage = ex.OtpMessage;
            try
            {
                // We need to handle the case where the username was not present in the ID/Access token
                // Then start over and retry to get the username from the on-boarding cookie
                if (!string.IsNullOrEmpty(ex.Username) && string.IsNullOrEmpty(oidcProvider.Username))
                {
                    Log.Info(
                        $"Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
                    oidcProvider.Username = ex.Username;
                    // Recursion is limited by the check above, which requires the provider's
                    // username to be empty.
                    return await ValidateLoginAsync(action);
                }

                // If seeding throws ErrorMessageException, its message goes to the action and
                // false is returned.
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                Finish(LoginState.OnBoardingOtp);
                return true;
            }
            catch (ErrorMessageException exception)
            {
                action.ErrorMessage = exception.ErrorMessage;
            }
        }
        catch (IOErrorMessageException ex)
        {
            action.ErrorMessage = ex.ErrorMessage;

            // The rethrow leaves HandleInputAsync, since this method is awaited outside its try
            // blocks.
            if (AutoLoginOngoing)
            {
                HandleExceptionsThatCanBeRetried(action);
                throw;
            }

            return false;
        }
        catch (ErrorMessageException ex)
        {
            action.ErrorMessage = ex.ErrorMessage;
        }

        return false;
    }
}
