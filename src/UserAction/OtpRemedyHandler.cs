/*
 * Turns OTP remedies into OtpAction user actions and validates them in three ways: a typed code, a
 * push approval that runs in the background, or a FIDO2 authenticator response. ConsumeAsync
 * creates the action. InitiateAction loads the provider's OTP seed, which sets the message and
 * receives this handler to configure the action. Typed codes and finished push tasks are handled
 * in ProcessAsync. FIDO2 progress arrives instead through state-change events on the shared
 * Fido2Handler. Each path ends either in success feedback or in an error message on the action and
 * a new input request through Logic.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.UserAction
{

    public class OtpRemedyHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
    {

        /// <summary>
        /// The handler comes from Logic, so its Pin, Status, Result and Error are shared state that
        /// any FIDO2 action of this handler reads and writes.
        /// </summary>
        private Fido2Handler Fido2Handler => Logic.Fido2Handler;

        /// <summary>
        /// Sets up the FIDO2 life cycle. Activation subscribes to state changes and starts the
        /// request. Deactivation cancels the request and unsubscribes. Cancellation also removes
        /// the action from the requests.
        /// </summary>
        internal void StartFido2OtpTask(OtpAction action, FIDO2Otp fido2Request)
        {
            // Event handlers are synchronous, so the async work is blocked on. GetResult rethrows
            // the original exception rather than an AggregateException. The unsubscriptions below
            // work because delegates made from this local function with the same closure compare
            // equal.
            void OnFido2StateChange() => HandleFido2StateChangeAsync(action).GetAwaiter().GetResult();

            action.Processing = false;
            action.ResetEvents();
            action.OnUserInput += () =>
            {
                Log.Info("Got FIDO2 remedy user input.");
                action.Processing = false;
                // Update the PIN even though it may have not changed...
                Fido2Handler.Pin = action.Fido2Pin;
            };
            action.OnActivate += () =>
            {
                Log.Info("Activating FIDO2 remedy.");
                // Subscribes before Initiate so that a state change raised during Initiate still
                // reaches the handler.
                Fido2Handler.OnStateChange += OnFido2StateChange;
                Fido2Handler.Initiate(fido2Request);
            };
            action.OnDeactivate += () =>
            {
                Log.Info("Deactivating FIDO2 remedy.");
                Fido2Handler.Cancel();
                // Unsubscribes only after Cancel, so a state change raised by cancelling is still
                // handled.
                Fido2Handler.OnStateChange -= OnFido2StateChange;
            };
            action.OnCancel += () =>
            {
                Log.Info("Cancelling FIDO2 remedy.");
                Fido2Handler.Cancel();
                Fido2Handler.OnStateChange -= OnFido2StateChange;
                Logic.RemoveRequest(action);
            };
        }

        /// <summary>
        /// Maps the current FIDO2 status onto the action and then always requests new input, so the
        /// UI refreshes after every state change. On Success that request follows the login
        /// attempt.
        /// </summary>
        private async Task HandleFido2StateChangeAsync(OtpAction action)
        {
            // Cleared first so that the PIN prompt shows only while the status is PinRequired.
            action.Fido2PinRequired = false;
            switch (Fido2Handler.Status)
            {
                case Fido2Status.PinRequired:
                    action.Fido2PinRequired = true;
                    action.ErrorMessage = null;
                    break;
                case Fido2Status.Success:
                    await LoginWithOtpAsync(action);
                    break;
                case Fido2Status.WaitingForAuthenticator:
                case Fido2Status.Error:
                    // Waiting and Error share the Error tuple. The waiting state therefore also
                    // shows a message and may set NotSupported.
                    var (errorMessage, notSupported) = Fido2Handler.Error;
                    action.NotSupported = notSupported;
                    action.ErrorMessage = new(errorMessage);
                    break;
                case Fido2Status.Inactive:
                    break;
                default:
                    break;
            }
            RequestNewInput(action);
        }

        private async Task LoginWithOtpAsync(OtpAction action)
        {
            try
            {
                // Sends the FIDO2 result as the OTP value. No RADIUS state is passed.
                var otpInfo = new OtpRequestInformation(action.RemedyProperties, Fido2Handler.Result, null, action.Timeout, false, true, action.SendPassword);
                await ValidateOtpAsync(otpInfo, action, Fido2Handler.IsCanceled);
                ShowSuccessfulFeedback(action);
            }
            catch (ErrorMessageException exception)
            {
                action.ErrorMessage = new(exception.Message);
                // On failure, input is requested here and again by the caller at its end.
                RequestNewInput(action);
            }
            finally
            {
                // Runs on success, on a handled error and on any other exception, so the shared
                // handler is cleaned up before the next attempt.
                Fido2Handler.Cleanup();
            }
        }

        /// <summary>
        /// Configures push and typed-code actions. Only OnActivate starts a push. A push runs on a
        /// worker thread, and its outcome returns to ProcessAsync through EnqueueAction.
        /// </summary>
        internal void StartOtpTask(OtpAction action)
        {
            // Any exception stays in the task so that HandlePushResult can observe it. The finally
            // block marks the result and requeues the action, unless the push was cancelled in the
            // meantime; in that case the outcome is dropped.
            async Task ValidateOtpPushAsync(OtpAction otpAction, PushOtpTask pushTask)
            {
                try
                {
                    // Sends the literal "push" as the OTP value, with a flag set that the FIDO2
                    // request leaves unset.
                    var otpInfo = new OtpRequestInformation(otpAction.RemedyProperties, "push", null, otpAction.Timeout, true, false, otpAction.SendPassword);
                    await ValidateOtpAsync(otpInfo, otpAction, () => pushTask.Canceled);
                }
                finally
                {
                    if (!pushTask.Canceled)
                    {
                        pushTask.HasResult = true;
                        Logic.EnqueueAction(otpAction);
                    }
                }
            }

            action.ResetEvents();
            action.OnActivate += () =>
            {
                var pushTask = action.PushTask;
                // A push that is still pending (not cancelled and without a result) is kept, so
                // reactivating does not start a second one. A cancelled or finished push is
                // replaced.
                if (pushTask != null && !pushTask.Canceled && !pushTask.HasResult)
                {
                    return;
                }

                pushTask = new PushOtpTask();
                pushTask.Task = Task.Run(() => ValidateOtpPushAsync(action, pushTask));
                action.PushTask = pushTask;
            };
            action.OnDeactivate += () =>
            {
                if (!action.Dismissable)
                {
                    // cannot dismiss after initial login
                    return;
                }
                // Marking the push cancelled stops its finally block from requeueing the action.
                if (action.PushTask != null)
                {
                    action.PushTask.Canceled = true;
                }
                action.PushTask = null;
                ResetConnection();
            };
            // A retry is ignored while a push is pending. Otherwise StartOtpTask only rewires the
            // events and marks the action as processing. A new push starts the next time
            // OnActivate fires.
            action.OnUserInput += () =>
            {
                if (action.PushTask != null)
                {
                    Log.Info("Received retry while push is still running?");
                    return;
                }
                StartOtpTask(action);
                action.Processing = true;
                RequestNewInput(action);
            };
            // With no push running, cancelling removes the action. With a push running, only that
            // push is cancelled and the action stays for another attempt.
            action.OnCancel += () =>
            {
                if (action.PushTask == null)
                {
                    Logic.RemoveRequest(action);
                    return;
                }
                action.PushTask.Canceled = true;
                action.Processing = false;
                RequestNewInput(action);
                action.PushTask = null;
            };
        }

        /// <summary>
        /// Acts only on a push that finished and was not cancelled. Wait rethrows the task's
        /// exceptions inside an AggregateException. ErrorMessageException is shown on the action.
        /// Handle rethrows any other exception in a new AggregateException.
        /// </summary>
        private void HandlePushResult(OtpAction action)
        {
            if (action.PushTask == null || action.PushTask.Canceled || !action.PushTask.HasResult)
            {
                return;
            }
            try
            {
                action.PushTask.Task.Wait();
                ShowSuccessfulFeedback(action);
            }
            catch (AggregateException aex)
            {
                aex.Handle((ex) =>
                {
                    if (ex is ErrorMessageException ime)
                    {
                        action.ErrorMessage = ime.ErrorMessage;
                        action.ExtraErrorMessage = ime.ExtraErrorMessage;
                        action.Processing = false;
                        RequestNewInput(action);
                        return true;
                    }
                    return false;
                });
            }
            finally
            {
                // Clearing the push in every case lets the next activation start a new one.
                action.PushTask = null;
            }
        }

        protected override void InitiateAction(IUserAction action)
        {
            // If the seed cannot be initialised, the action is removed as cancelled.
            if (!InitializeOtpSeed(action as OtpAction))
            {
                RemoveCancelledAction(action);
            }
        }

        public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            if (action is RemedyOtp remedyOtp)
            {
                var otpAction = new OtpAction(remedyOtp.ActionIdentifier, remedyOtp.Message, remedyOtp.RemedyProperties, remedyOtp.GroupId, false);
                RequestAction(otpAction, props);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Used at the start and again after a RADIUS reinitialise. On success it fills the seed
        /// into the placeholder of the original message, lets the seed configure the action, and
        /// requests input. It returns false and leaves the action untouched when no seed is
        /// available.
        /// </summary>
        protected bool InitializeOtpSeed(OtpAction action)
        {
            if (InitializeOtpSeed(action.RemedyProperties.ProviderId, out var otpSeed))
            {
                action.Message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(action.OriginalMessage, otpSeed);
                action.Initializing = false;
                otpSeed.InitializeAction(action, this);
                if (action.IsFido2 && Logic.Fido2Handler.IsNull() && action.GroupIds.Count == 0)
                {
                    // No FIDO2 support and no other registered applicable OTP remedies -- we are stuck!?
                    action.NotSupported = true;
                }
                Logic.RequestNewInput(action);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Virtual so that a derived handler can supply the seed another way.
        /// </summary>
        protected virtual bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
            => Logic.InitializeOtpSeed(providerId, out otpSeed);

        internal void RequestNewInput(OtpAction action)
        {
            // Passes the Processing flag so the UI can show that a check is still running.
            Logic.RequestNewInput(action, action.Processing);
        }

        /// <summary>
        /// Validates a typed code together with the RADIUS state and never reports cancellation. A
        /// RADIUS reinitialise reloads the seed, which already requests input on success. The
        /// re-enter or internal-error message is then set and input is requested again. Any other
        /// exception propagates to the caller of ProcessAsync.
        /// </summary>
        private async Task HandleOtpResultAsync(OtpAction action)
        {
            var otpInfo = new OtpRequestInformation(action.RemedyProperties, action.Otp, action.RadiusState, action.Timeout, false, false, false);
            try
            {
                await ValidateOtpAsync(otpInfo, action, () => false);
                ShowSuccessfulFeedback(action);
            }
            catch (ErrorMessageException ime)
            {
                action.ErrorMessage = ime.ErrorMessage;
                action.ExtraErrorMessage = ime.ExtraErrorMessage;
                Logic.RequestNewInput(action);
            }
            catch (RadiusReinitializeException rre)
            {
                action.ExtraErrorMessage = new(rre.ExtraMessage);
                if (InitializeOtpSeed(action))
                {
                    action.ErrorMessage = new(DisplayMessages.RadiusReEnter);
                }
                else
                {
                    action.ErrorMessage = new(DisplayMessages.InternalError);
                }
                Logic.RequestNewInput(action);
            }
        }

        protected virtual async Task ValidateOtpAsync(OtpRequestInformation otpInfo, OtpAction otpAction, Func<bool> isCanceled)
            => await Logic.ValidateOtpAsync(otpInfo, isCanceled);

        private void ResetConnection()
        {
            Logic.ResetConnection();
        }

        /// <summary>
        /// Adds to the comment below with an example. For a prioritized action, a plain
        /// OtpRemedyHandler sees true != false and returns, while an MfaRenewalHandler continues.
        /// Non-prioritized actions are the reverse.
        /// </summary>
        public override async Task ProcessAsync(IUserAction action)
        {
            // Processing occurs in MFA renewal itself since it can have OTP remedies
            // Both running concurrently would cause one of them to fail.
            if (action.Prioritized != (this is MfaRenewalHandler)) return;

            if (action is OtpAction otpAction)
            {
                if (otpAction.IsPush)
                {
                    HandlePushResult(otpAction);
                    return;
                }
                // FIDO2 actions are skipped here because their progress is driven by Fido2Handler
                // events.
                if (!otpAction.IsFido2)
                {
                    await HandleOtpResultAsync(otpAction);
                    return;
                }
            }
        }

    }
}
