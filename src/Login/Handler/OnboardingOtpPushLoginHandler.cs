/*
 * Runs on-boarding with a push approval. Showing the default action starts a background login with
 * the code "push", and each input pass checks whether that task has finished. The outcome is read
 * by waiting on the task and leads to one of three results: finishing as logged in, retrying here
 * with an error, or going back to login. The _pushTask field links the two paths, and clearing it
 * after an outcome makes the next pass start a new push.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Exceptions;
using Shared.Http.Exceptions;
using ErrorMessage = Shared.Client.Logic.Components.Ui.Types.ErrorMessage;
using Shared.Debug;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Login.Handler;

public class OnboardingOtpPushLoginHandler : ConnectLoginHandler<OnBoardingOtpAction> {
    /// <summary>
    /// Holds the running push login together with its Canceled and HasResult flags. It is null when
    /// no push is in flight.
    /// </summary>
    private PushOtpTask? _pushTask;

    public OnboardingOtpPushLoginHandler(IActionCenter actionCenter, AppSettings appSettings, ControllerLoginApi controllerLoginApi, LoginData loginData) : base(actionCenter, appSettings, controllerLoginApi, loginData) { }

    protected override bool CanAutoLogin(bool allowAutoLogin) { return false; }

    protected override void RemoveErrorMessages(OnBoardingOtpAction action) { }

    protected override void CleanUp(OnBoardingOtpAction action) {
        if (_pushTask != null) {
            // Setting Canceled on the old task stops its finally from marking a result or calling
            // RequireProcessing.
            _pushTask.Canceled = true;
        }
        _pushTask = null;
    }

    protected override void HandleCancel(OnBoardingOtpAction action) {
        Log.Info("Cancelling on-boarding with Push.");
        LoginApi.CleanUp();

        if (_pushTask != null) {
            _pushTask.Canceled = true;
            _pushTask = null;
            action.WaitingPush = false;

            RequestNewInput(action);
        }
        Finish(LoginState.Login);
    }

    protected override void DefaultActionData(OnBoardingOtpAction action) {
        action.Message = LoginData.OnBoardingOtpMessage?.Replace(RadiusChallenge.MessagePlaceholder, string.Empty) ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
        action.Push = true;
        action.WaitingPush = true;

        StartOtpTask();
    }

    private void StartOtpTask() {
        PushOtpTask pushTask = new();
        pushTask.Task = Task.Run(async () => {
            try {
                // The delegate reads this task's own flag, so a cancel set later by CleanUp or
                // HandleCancel can be seen through it.
                await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, "push", () => pushTask.Canceled);
            } finally {
                // This runs whether or not the login threw, so a failed push is reported too. The
                // exception stays in the task for HandleInputAsync to read.
                if (!pushTask.Canceled) {
                    pushTask.HasResult = true;
                    RequireProcessing();
                }
            }
        });
        _pushTask = pushTask;
    }

    protected override Task HandleInputAsync(OnBoardingOtpAction action) {
        if (_pushTask == null) {
            // Assume the server terminated the push and let user try again
            StartOtpTask();
            action.WaitingPush = true;
            RequestNewInput(action);
            return Task.CompletedTask;
        }

        // If the push hasn't returned yet, keep waiting.
        if (_pushTask != null && !_pushTask.HasResult) {
            RequestNewInput(action);
            return Task.CompletedTask;
        }

        // The push has answered, so the waiting indicator is turned off before the outcome is
        // shown.
        action.WaitingPush = false;

        try {
            // HasResult is set in the task's finally after the login call has ended, so this Wait
            // returns or rethrows the failure wrapped in an AggregateException.
            _pushTask.Task.Wait();

            try {
                Finish(LoginState.LoggingIn);
            } catch (ErrorMessageException exception) {
                GoBackToLogin(exception.ErrorMessage);
            }
        } catch (AggregateException e) {
           // Handle marks each known exception type as dealt with. If any inner exception has
           // another type, it is thrown again in a new AggregateException, the line that clears
           // _pushTask is skipped, and the task stays set.
           e.Handle(ex => {
                if (ex is ErrorMessageException exception) {
                    action.ErrorMessage = exception.ErrorMessage;
                    action.ExtraErrorMessage = exception.ExtraErrorMessage;
                    RequestNewInput(action);
                    return true;
                }

                if (ex is HttpPreconditionFailedException) {
                    GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
                    return true;
                }

                if (ex is OnBoardingLoginException) {
                    GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed));
                    return true;
                }

                if (ex is NoEntitlementException) {
                    GoBackToLogin(new ErrorMessage(DisplayMessages.NoEntitlementToken));
                    return true;
                }

                return false;
            });
        }

        _pushTask = null;
        return Task.CompletedTask;
    }

    private void GoBackToLogin(ErrorMessage error) {
        LoginApi.CleanUp();
        Finish(new LoginHandlerResult(LoginState.Login, error));
    }
}
