/*
 * Runs on-boarding with a one-time code the user types in. The default action shows the seed's
 * message, and each submitted code is sent to the login API. Some failures keep the user on this
 * screen with an error so they can retry. Others finish back at the login screen.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Http.Exceptions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using ErrorMessage = Shared.Client.Logic.Components.Ui.Types.ErrorMessage;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Login.Handler;

public class OnboardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction> {
    public OnboardingOtpLoginHandler(IActionCenter actionCenter, AppSettings appSettings, ControllerLoginApi controllerLoginApi, LoginData loginData) : base(actionCenter, appSettings, controllerLoginApi, loginData) { }

    protected override bool CanAutoLogin(bool allowAutoLogin) { return false; }

    protected override void RemoveErrorMessages(OnBoardingOtpAction action) {
        action.ExtraErrorMessage = null;
    }

    protected override void HandleCancel(OnBoardingOtpAction action) {
        Finish(LoginState.Login);
    }

    protected override void DefaultActionData(OnBoardingOtpAction action) {
        string otpMessage = DisplayMessages.DefaultOnBoardingOtpMessage;
        if (!string.IsNullOrEmpty(LoginData.OnBoardingOtpMessage)) {
            // A custom message has its Radius placeholder filled in from the seed. Without one,
            // the default message is used as it is.
            otpMessage = RadiusChallenge.ReplaceRadiusMessagePlaceholder(LoginData.OnBoardingOtpMessage, LoginData.OnBoardingOtpSeed);
        }

        action.Message = otpMessage;
        LoginData.OnBoardingOtpSeed?.DefaultActionData(action);
    }

    protected override async Task HandleInputAsync(OnBoardingOtpAction action) {
        // A missing code is sent as an empty string, and the cancel delegate always returns false.
        action.Otp ??= "";
        try {
            await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, action.Otp, () => false);
            // Finish has its own try, so an ErrorMessageException it throws leads back to login.
            // The same exception thrown by the login call instead keeps the user here and shows
            // the messages.
            try {
                Finish(LoginState.LoggingIn);
            } catch (ErrorMessageException exception) {
                GoBackToLogin(exception.ErrorMessage);
            }
        } catch (ErrorMessageException exception) {
            action.ErrorMessage = exception.ErrorMessage;
            action.ExtraErrorMessage = exception.ExtraErrorMessage;
            RequestNewInput(action);
        } catch (OnBoardingLoginException) {
            GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed));
        } catch (HttpPreconditionFailedException) {
            GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
        } catch (RadiusReinitializeException radiusReinitializeException) {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
            action.ExtraErrorMessage = new ErrorMessage(radiusReinitializeException.ExtraMessage);
            try {
                // The seed is built again for a new challenge. If that fails, the old seed is kept
                // and the user is still asked to enter a code again.
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
            } catch (ErrorMessageException) { }
            RequestNewInput(action);
        } catch (NoEntitlementException) {
            GoBackToLogin(new ErrorMessage(DisplayMessages.NoEntitlementToken));
        }
    }

    private void GoBackToLogin(ErrorMessage error) {
        Finish(new LoginHandlerResult(LoginState.Login, error));
    }
}
