/*
 * Runs on-boarding with a FIDO2 key. Input handling starts the key flow, the key's state changes
 * update the action, and a successful key result starts the on-boarding login without awaiting it.
 * HandleInputAsync runs many times and acts as a gate: it returns early while the key is busy or
 * the login runs, and chooses the outcome once both have settled. The fields _action,
 * _loginOngoing, _loginDone and _backToLoginError are shared by these paths and are cleared after
 * each outcome.
 */
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;
using ErrorMessage = Shared.Client.Logic.Components.Ui.Types.ErrorMessage;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Login.Handler;

public class OnboardingOtpFido2LoginHandler : ConnectLoginHandler<OnBoardingOtpAction> {
    private ErrorMessage? _backToLoginError;

    private bool _loginOngoing;

    // Set once the login of the Success state has run; the state is seen before its login starts.
    private bool _loginDone;

    private OnBoardingOtpAction? _action;

    private readonly Fido2Handler _fido2Handler;

    public OnboardingOtpFido2LoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi, Fido2Handler fido2Handler, LoginData loginData) : base(actionCenter, appSettings, controllerLoginApi, loginData) {
        _fido2Handler = fido2Handler;
        // Clears any key state left from an earlier use before this handler shows anything.
        _fido2Handler.Reset();
    }

    protected override bool CanAutoLogin(bool allowAutoLogin) { return false; }

    protected override void RemoveErrorMessages(OnBoardingOtpAction action) { }

    protected override void CleanUp(OnBoardingOtpAction action) {
        _fido2Handler.Cleanup();
        _action = null;
    }
    protected override void HandleCancel(OnBoardingOtpAction action) {
        Log.Info("Cancelling on-boarding with FIDO2.");
        _fido2Handler.Cleanup();
        Finish(LoginState.Login);
    }

    protected override void DefaultActionData(OnBoardingOtpAction action) {
        action.Message = LoginData.OnBoardingOtpMessage ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
        action.FIDO2 = true;

        // When a key handler exists, the action keeps the FIDO2 defaults. Otherwise it is marked
        // not supported and shows a platform error.
        if (!_fido2Handler.IsNull()) {
            return;
        }

        action.NotSupported = _fido2Handler.IsNull();
        action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2UnsupportedPlatform);
    }

    private void StartOtpTask(OnBoardingOtpAction action) {
        if (LoginData.OnBoardingOtpSeed is not FIDO2Otp fido2Otp) {
            return;
        }

        _action = action;
        _fido2Handler.Initiate(fido2Otp);
        // A restarted key flow keeps one subscription.
        _fido2Handler.OnStateChange -= HandleFido2StateChange;
        _fido2Handler.OnStateChange += HandleFido2StateChange;

    }

    private void HandleFido2StateChange() {
        // This is cleared on every change, so the pin prompt stays up only while the status is
        // PinRequired.
        _action!.FIDO2PinRequired = false;
        switch (_fido2Handler.Status) {
            case Fido2Status.PinRequired:
                _action.FIDO2PinRequired = true;
                _action.ErrorMessage = null;
                break;
            case Fido2Status.Error:
                // This only records the message. HandleInputAsync sends the user back to login
                // with it on a later pass.
                _backToLoginError = new ErrorMessage(_fido2Handler.Error.Item1!);
                break;
            case Fido2Status.Success:
                // Not waited for here: HandleInputAsync waits while the login runs.
                _ = LoginWithOtpAsync();
                break;
            case Fido2Status.WaitingForAuthenticator:
                if (!string.IsNullOrEmpty(_fido2Handler.Error.Item1)) {
                    _action.ErrorMessage = new ErrorMessage(_fido2Handler.Error.Item1!);
                }
                break;
        }

        RequestNewInput(_action);
    }

    private async Task LoginWithOtpAsync() {
        // This is set before the first await, so it is already true when the state-change handler
        // goes on to RequestNewInput, and the gate in HandleInputAsync holds.
        _loginOngoing = true;
        try {
            // With no key result, no call is made, but the finally still marks the login as done.
            if (_fido2Handler.Result != null) {
                await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, _fido2Handler.Result, _fido2Handler.IsCanceled);
            }
        } catch (NoEntitlementException) {
            _backToLoginError = new ErrorMessage(DisplayMessages.NoEntitlementToken);
        } catch (ErrorMessageException e) {
            _backToLoginError = new ErrorMessage(e.Message);
        } catch (OnBoardingLoginException) {
            _backToLoginError = new ErrorMessage(DisplayMessages.OnBoardingLoginFailed);
        } finally {
            // The finally runs on success and on each caught failure, so the flags always settle
            // and RequireProcessing is called either way.
            _loginDone = true;
            _loginOngoing = false;
            RequireProcessing();
        }
    }

    private void GoBackToLogin(ErrorMessage error) {
        Finish(new LoginHandlerResult(LoginState.Login, error));
    }

    protected override Task HandleInputAsync(OnBoardingOtpAction action) {
        // The pin is handed to the key handler on every pass, before any early return.
        _fido2Handler.Pin = action.Fido2Pin;

        if (_fido2Handler.IsNull()) {
            return Task.CompletedTask;
        }

        // An idle or canceled key flow is started again here, which also stores this action for
        // the state-change handler.
        if (_fido2Handler.Status == Fido2Status.Inactive || _fido2Handler.IsCanceled()) {
            RequestNewInput(action);

            StartOtpTask(action);
            return Task.CompletedTask;
        }

        // && binds tighter than ||, so the last part means Success with the login not yet done.
        // For example, with status Success, _loginOngoing false and _loginDone false, the login
        // has not started yet, so the method waits.
        if (_fido2Handler.IsActive() || _loginOngoing || _fido2Handler.Status == Fido2Status.Success && !_loginDone) {
            return Task.CompletedTask;
        }

        // The outcome is chosen in this order: a recorded error comes first, then any status other
        // than success, then a finished login.
        if (_backToLoginError != null) {
            GoBackToLogin(_backToLoginError);
        } else if (_fido2Handler.Status != Fido2Status.Success) {
            GoBackToLogin(new ErrorMessage(_fido2Handler.Error.Item1 ?? DisplayMessages.FIDO2InternalError));
        } else {
            try {
                Finish(LoginState.LoggingIn);
            } catch (ErrorMessageException errorMessageException) {
                GoBackToLogin(errorMessageException.ErrorMessage);
            }
        }

        // Whichever outcome was chosen, the key state, the error, the done flag and the pin are
        // cleared for the next round.
        _fido2Handler.Reset();
        _backToLoginError = null;
        _loginDone = false;
        action.Fido2Pin = null;
        return Task.CompletedTask;
    }
}
