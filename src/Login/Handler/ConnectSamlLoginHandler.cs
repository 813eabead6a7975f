/*
 * Drives a SAML sign-in on top of the shared login handler, without refresh tokens or user
 * switching. HandleInputAsync loads the redirect URL while no token is held. It then either
 * retries a pending SamlHandler or validates the login and, when that fails without an error,
 * starts the provider handler with HandleSamlHandlerInput as callback. That callback sets
 * _tryProviderLogin and completes the pending task with NeedsProcessing, so the caller runs
 * HandleInputAsync again to validate; CleanUp, run by Finish, frees the handler and clears the
 * flag.
 */
using System;
using System.Threading.Tasks;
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
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectSamlLoginHandler(
    IActionCenter actionCenter,
    AppSettings appSettings,
    IControllerLoginApi loginApi,
    LoginData loginData,
    ProviderHandlerFactory providerHandlerFactory,
    SamlProvider samlProvider
) : ConnectLoginHandler<ExternalLoginAction>(actionCenter, appSettings, loginApi, loginData)
{
    /// <summary>
    /// Pending provider handler; non-null together with LoginInProgress means the next input is a
    /// retry.
    /// </summary>
    private ProviderHandler? _providerHandler;
    /// <summary>
    /// Set when the provider handler has answered; the next HandleInputAsync validates that answer
    /// and resets the attempt on failure.
    /// </summary>
    private bool _tryProviderLogin;

    protected override void HandleCancel(ExternalLoginAction action)
    {
        // Cancel only acts while a login runs and no provider answer is pending; it frees the
        // handler and asks for input again.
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
        // Only the provider name is prefilled; no stored token is read.
        action.Provider = samlProvider.Name;
    }

    protected override void CleanUp(ExternalLoginAction action)
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
        _tryProviderLogin = false;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        // Auto-login needs the caller's permission and the AutoSaml setting.
        return allowAutoLogin && AppSettings.AutoSaml;
    }

    protected override void RemoveErrorMessages(ExternalLoginAction action)
    {
    }

    /// <summary>
    /// Requests input with authenticating set, which RequestNewInput lets through during
    /// auto-login; the caller rethrows right after.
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
            // The redirect URL is only fetched while no SAML token is held.
            if (string.IsNullOrEmpty(samlProvider.Token))
            {
                ProviderNameObject providerObject = FetchProviderDetails();
                samlProvider.RedirectUrl = providerObject.RedirectUrl;
            }
        }
        catch (IOErrorMessageException ex)
        {
            action.ErrorMessage = ex.ErrorMessage;

            // Outside auto-login the I/O error is kept and processing continues; during auto-login
            // it is rethrown.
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
            Log.Warn($"Failed to download additional provider details: '{ex.Message}'");
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            RequestNewInput(action);
            return;
        }

        // Retry path: a handler from an earlier RenewToken exists, its login is in progress and no
        // answer has arrived; Retry receives the provider itself.
        if (_providerHandler is not null && action.LoginInProgress && !_tryProviderLogin)
        {
            // Renew token has been tried once before, must be in waiting state
            RequestNewInput(action);
            try
            {
                ((SamlHandler)_providerHandler).Retry(samlProvider, action.LiveAppInstance);
            }
            catch (ErrorMessageException ex)
            {
                Log.Warn($"SAML retry failed '{ex.Message}'");
                action.ErrorMessage = ex.ErrorMessage;
                RequestNewInput(action);
            }
        }
        else
        {
            // The null check comes first, so the login is only validated when no handler is
            // pending. On success ValidateLoginAsync has called Finish, whose CleanUp clears
            // _tryProviderLogin, so neither branch below runs.
            if (_providerHandler is null && !await ValidateLoginAsync(action) && !_tryProviderLogin)
            {
                // There could be an error message waiting to be consumed
                if (action.ErrorMessage.HasError())
                {
                    // Any error ends this input, also during auto-login; a HttpSeeOtherException
                    // sets no error and so leads on to the provider start.
                    RequestNewInput(action);
                    return;
                }

                // Just start the login handler if the token for some reason is still not available
                action.LoginInProgress = true;
                _providerHandler = providerHandlerFactory.CreateProviderHandler(samlProvider);

                try
                {
                    // The return value is not used and no user switch is requested; the answer is
                    // handled through HandleSamlHandlerInput.
                    _providerHandler.RenewToken(() => HandleSamlHandlerInput(action), action.LiveAppInstance, false,
                        AutoLoginOngoing);
                }
                catch (IOErrorMessageException ex)
                {
                    Log.Warn($"SAML login failed '{ex.Message}'");
                    action.ErrorMessage = ex.ErrorMessage;
                    // During auto-login the handler is kept and the failure rethrown after a retry
                    // request; otherwise the attempt is reset.
                    if (AutoLoginOngoing)
                    {
                        action.AutoLoginOngoing = true;
                        RequestNewInput(action, true);
                        throw;
                    }

                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }
                catch (ErrorMessageException ex)
                {
                    Log.Warn($"SAML login failed '{ex.Message}'");
                    action.ErrorMessage = ex.ErrorMessage;

                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }

                // During auto-login this request is dropped by RequestNewInput because
                // authenticating is false.
                RequestNewInput(action);
            }
            else if (_tryProviderLogin)
            {
                // Clear user input
                action.LoginInProgress = false;
                _tryProviderLogin = false;

                // The provider answered but login failed; a generic message is used when none is
                // set.
                if (!action.ErrorMessage.HasError())
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                }

                CleanProviderHandler();
                samlProvider.DiscardToken();

                RequestNewInput(action);
            }
        }
    }

    /// <summary>
    /// Callback given to RenewToken: frees the handler, sets _tryProviderLogin and completes the
    /// pending task with NeedsProcessing, so the caller's next ProcessAsync validates the result.
    /// </summary>
    private void HandleSamlHandlerInput(ExternalLoginAction action)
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
    /// Returns true once Finish has run with LoggingIn or OnBoardingOtp. HttpSeeOtherException
    /// returns false with no error message, while every other failure stores its message on the
    /// action.
    /// </summary>
    private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
    {
        try
        {
            await LoginAsync();
            Finish(LoginState.LoggingIn);
            return true;
        }
        catch (HttpSeeOtherException)
        {
            return false;
        }
        catch (OnBoardingOtpException ex)
        {
            // The OTP message is kept even if seeding below fails.
            LoginData.OnBoardingOtpMessage = ex.OtpMessage;
            try
            {
                // We need to handle the case where the username was not present in the ID/Access token
                // Then start over and retry to get the username from the on-boarding cookie
                if (!string.IsNullOrEmpty(ex.Username) && string.IsNullOrEmpty(samlProvider.Username))
                {
                    Log.Info(
                        $"Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                    // Recursion is limited by the check above, which requires the provider's
                    // username to be empty.
                    samlProvider.Username = ex.Username;
                    return await ValidateLoginAsync(action);
                }

                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                Finish(LoginState.OnBoardingOtp);
                return true;
            }
            catch (ErrorMessageException exception)
            {
                action.ErrorMessage = exception.ErrorMessage;
            }

            return false;
        }
        catch (IOErrorMessageException ex)
        {
            // The rethrow leaves HandleInputAsync, which awaits this method outside its try
            // blocks, and reaches AutoLoginAsync.
            if (AutoLoginOngoing)
            {
                action.ErrorMessage = ex.ErrorMessage;
                action.AutoLoginOngoing = true;
                RequestNewInput(action, true);
                throw;
            }

            action.ErrorMessage = ex.ErrorMessage;

            return false;
        }
        catch (ErrorMessageException ex)
        {
            action.ErrorMessage = ex.ErrorMessage;

            return false;
        }
    }
}
