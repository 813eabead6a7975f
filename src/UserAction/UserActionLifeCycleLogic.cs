/*
 * Coordinates events, prompt handlers, the action center and the remedy service. Each event is
 * offered to every handler in list order, one handler call at a time under a semaphore. Handlers
 * show actions through RequestNewInput, and answered actions go onto a queue. ProcessAsync takes
 * one action from that queue, clears its error and offers it to every handler. The stored end
 * listener is told once when an action finishes or is cancelled, and is then cleared.
 * Message-of-the-day texts from entitlement token updates enter the same path as an event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction
{
    public class UserActionLifeCycleLogic : IRemedyConsumer, IUserActionInteractionProvider, IDisposable
    {
        private readonly IActionCenter _actionCenter;
        private readonly IdentityProvider _identityProvider;
        private readonly IRemedyActionHandler _remedyActionHandler;
        /// <summary>
        /// Allows only one handler ConsumeAsync at a time, across all callers.
        /// </summary>
        private readonly SemaphoreSlim _consumeLock = new(1, 1);
        /// <summary>
        /// Answered actions, added by EnqueueAction and taken out one item per ProcessAsync call.
        /// </summary>
        private readonly Queue<IUserAction> _actionProcessingQueue;
        private readonly List<UserActionLifeCycleHandler> _handlers;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly RenewTokenHandler _renewTokenHandler;
        private readonly PasswordRemedyHandler _passwordRemedyHandler;
        private readonly ITokenProvider _tokenProvider;
        private readonly ControllerUrl _loginDataControllerUrl;
        /// <summary>
        /// The caller waiting for the current interaction to end; it is read and written only under
        /// lock(_actionCenter).
        /// </summary>
        private IUserActionEndListener _userActionEndListener;
        public Fido2Handler Fido2Handler { get; }

        public UserActionLifeCycleLogic(
            IdentityProvider identityProvider,
            IActionCenter actionCenter,
            IRemedyActionHandler remedyActionHandler,
            IDeviceClaimsHandler deviceClaimsHandler,
            ProviderHandlerFactory providerHandlerFactory,
            Fido2Handler fido2Handler,
            ITokenProvider tokenProvider,
            ISettingsManager settingsManager,
            ControllerUrl loginDataControllerUrl)
        {
            _identityProvider = identityProvider;
            _remedyActionHandler = remedyActionHandler;
            _actionCenter = actionCenter;
            _actionProcessingQueue = new Queue<IUserAction>();
            _providerHandlerFactory = providerHandlerFactory;
            Fido2Handler = fido2Handler;
            _tokenProvider = tokenProvider;
            _loginDataControllerUrl = loginDataControllerUrl;

            // Subscribed here and removed in Dispose, so an instance keeps receiving token updates
            // until it is disposed.
            _tokenProvider.OnEntitlementTokensUpdated += OnEntitlementTokenUpdatedAsync;

            var otpRemedyHandler = new OtpRemedyHandler(this);
            var displayMessageRemedyHandler = new DisplayMessageRemedyHandler(this);
            var reasonRemedyHandler = new ReasonRemedyHandler(this, deviceClaimsHandler);
            _passwordRemedyHandler = new PasswordRemedyHandler(this);
            _renewTokenHandler = new RenewTokenHandler(this);
            var mfaRenewalHandler = new MfaRenewalHandler(this);
            var updateClientHandler = new UpdateClientHandler(this);
            var passwordWarningRemedyHandler = new PasswordWarningRemedyHandler(this);
            var motdHandler = new MOTDHandler(this, settingsManager);
            var unsupportedShortcutHandler = new UnsupportedShortcutHandler(this);
            var profileConfigurationUpdateHandler = new ProfileConfigurationUpdateHandler(this);

            // This order is the order in which every event and every answer is offered to the
            // handlers. Each handler skips types it does not know, so an event passes through the
            // whole list.
            _handlers = new List<UserActionLifeCycleHandler>
            {
                otpRemedyHandler,
                displayMessageRemedyHandler,
                reasonRemedyHandler,
                _passwordRemedyHandler,
                _renewTokenHandler,
                mfaRenewalHandler,
                updateClientHandler,
                passwordWarningRemedyHandler,
                motdHandler,
                unsupportedShortcutHandler,
                profileConfigurationUpdateHandler
            };
        }

        private async Task OnEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
        {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                // The controller host name goes with the message. A null or empty message creates
                // no event.
                await ConsumeAsync(new MotdConsumable(_loginDataControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
            }
        }

        /// <summary>
        /// Starts the lifecycle specific to which consumable type is present. 
        /// </summary>
        /// <param name="userActionConsumable"> The recieved lifecycle start procedure. </param>
        /// <param name="userActionListener">The user action listener who triggered this lifecycle.</param>
        /// <param name="props">Properties that modifies how the lifecycle should start. null is default values.</param>
        public async Task CreateUserInteractionAsync(IConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props)
        {
            // The listener is stored only after the event has been handled. Any older listener is
            // dropped without being called.
            await ConsumeAsync(userActionConsumable, props);
            lock (_actionCenter)
            {
                TryRemoveExisting();
                _userActionEndListener = userActionListener;
            }
        }

        public async Task CreateMultipleUserInteractionsAsync(IEnumerable<IConsumable> userActionConsumables, IUserActionEndListener userActionListener, ConsumableProperties props)
        {
            foreach (var consumable in userActionConsumables)
            {
                await ConsumeAsync(consumable, props);
                // Only the first event may open fullscreen. The flag is then cleared on the
                // caller's shared props object, so props must not be null here.
                if (props.ShowFullscreen)
                {
                    props.ShowFullscreen = false;
                }
            }

            lock (_actionCenter)
            {
                TryRemoveExisting();
                _userActionEndListener = userActionListener;
            }
        }

        /// <summary>
        /// If there exist a old listener while new processing has begun the old request will be removed.
        /// </summary>
        public void TryRemoveExisting()
        {
            lock (_actionCenter)
            {
                // Dropping the listener here does not call it.
                _userActionEndListener = null;
            }
        }

        /// <summary>
        /// End the current react to an ongoing user action process.
        /// </summary>
        public void FinishUserActionListener()
        {
            lock (_actionCenter)
            {
                // The listener is called at most once per registration because it is cleared right
                // after. With no listener, nothing happens.
                _userActionEndListener?.UserActionFinished();
                _userActionEndListener = null;
            }
        }
        
        public async Task ConsumeAsync(List<IConsumable> consumables, ConsumableProperties props = null)
        {
            // Loops over a copy so the caller's list can be emptied afterwards. Every event gets
            // the same props.
            foreach (var action in consumables.ToArray())
            {
                await ConsumeAsync(action, props);
            }

            consumables.Clear();
        }

        /// <summary>
        /// Manages the creation of ui with regards to the consumable state. Consumes the state to make sure pending tasks are updated.
        /// </summary>
        /// <param name="action"> The received state to take in consideration when creating new progress. </param>
        public async Task ConsumeAsync(IConsumable action)
        {
            await ConsumeAsync(action, null);
        }

        public async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            // The lock is taken per handler, not around the loop. Events from concurrent callers
            // may interleave between handlers, but never inside one handler's ConsumeAsync.
            foreach (var handler in _handlers)
            {
                // Locked since UI might depend on already pending tasks.
                await _consumeLock.WaitAsync();

                try
                {
                    await handler.ConsumeAsync(action, props);
                }
                finally
                {
                    _consumeLock.Release();
                }
            }
        }

        /// <summary>
        /// Manages a produced user response from the ui.
        /// </summary>
        public async Task ProcessAsync()
        {
            // Each call handles at most one queued action and returns at once when the queue is
            // empty.
            if (_actionProcessingQueue.Count <= 0)
            {
                return;
            }

            var action = _actionProcessingQueue.Dequeue();
            Log.Debug($"{_actionProcessingQueue.Count} items left in processing queue.");
            // The old error is cleared and the action shown again before the handlers run, so a
            // handler that sets a new error shows only that one.
            RemoveError(action);
            Log.Debug("Processing '" + action.PrintClassName() + "'");
            foreach (var handler in _handlers)
            {
                await handler.ProcessAsync(action);
            }
        }

        private void RemoveError(IAction action)
        {
            action.RemoveErrorMessage();
            _actionCenter.RequestNewInput(action);
        }

        /// <summary>
        /// True means a pending action with this id exists, and it is returned through the out
        /// parameter.
        /// </summary>
        public bool GetActionWithLock(string id, out IUserAction existingUserAction)
        {
            lock (_actionCenter)
            {
                existingUserAction = _actionCenter.GetUserActionFromId(id);
                return existingUserAction != null;
            }
        }

        public void EnqueueAction(IUserAction action)
        {
            _actionProcessingQueue.Enqueue(action);
        }

        /// <summary>
        /// Processing is set only on user actions, always to the given value. A call without the
        /// second argument therefore clears the flag.
        /// </summary>
        public void RequestNewInput(IAction action, bool processing = false)
        {
            if (action is IUserAction userAction)
            {
                userAction.Processing = processing;
            }

            _actionCenter.RequestNewInput(action);
        }

        public void RemoveRequest(IAction action)
        {
            _actionCenter.RemoveRequest(action);
        }

        /// <summary>
        /// Only an exact runtime type match is removed; subclasses of the given type stay.
        /// </summary>
        public void RemoveRequests(Type type)
        {
            var requests = _actionCenter.GetPendingConsumerActions().Where(action => action.GetType() == type);

            foreach (var request in requests)
            {
                _actionCenter.RemoveRequest(request);
            }
        }

        public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool isRemedy)
        {
            return _providerHandlerFactory.CreateProviderHandler(provider, isRemedy);
        }

        /// <summary>
        /// Guid.Empty selects the client's own identity provider. Any other id is looked up through
        /// the remedy handler. If the contract's name and type match the own provider, the existing
        /// instance is used instead. An unknown id logs an error and returns null. The handler is
        /// always created with the remedy flag set.
        /// </summary>
        public ProviderHandler CreateProviderHandler(Guid providerId)
        {
            IdentityProvider identityProvider = null;

            if (providerId != Guid.Empty)
            {
                var contract = _remedyActionHandler.FetchIdentityProviderById(providerId);
                if (contract != null)
                {
                    identityProvider = IdentityProvider.CreateDefaultProviderFromContract(contract);

                    if (identityProvider.Name == _identityProvider.Name && identityProvider.Type == _identityProvider.Type)
                    {
                        identityProvider = _identityProvider;
                    }
                }
            }
            else
            {
                identityProvider = _identityProvider;
            }

            if (identityProvider == null)
            {
                Log.Error($"Unable to retrieve identity provider with providerId: {providerId}");
                return null;
            }

            return _providerHandlerFactory.CreateProviderHandler(identityProvider, true);
        }

        /// <summary>
        /// These methods forward to the remedy handler and add the client's own identity provider
        /// where the call needs one.
        /// </summary>
        public async Task ValidateOtpAsync(OtpRequestInformation otpInfo, Func<bool> isCanceled)
        {
            await _remedyActionHandler.ValidateOtpAsync(_identityProvider, otpInfo, isCanceled);
        }

        public void ResetConnection()
        {
            _remedyActionHandler.ResetConnection();
        }

        public bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
        {
            return _remedyActionHandler.InitializeOtpSeed(_identityProvider, providerId, out otpSeed);
        }

        public bool ValidateEnterPassword(EnterPasswordInfo enterPasswordInfo, out Ui.Types.ErrorMessage errorMessage)
        {
            return _remedyActionHandler.ValidateEnterPassword(enterPasswordInfo, out errorMessage);
        }

        /// <summary>
        /// Passes the renewal outcome to the single RenewTokenHandler instance created in the
        /// constructor.
        /// </summary>
        public void TokenRenewalResult(Ui.Types.ErrorMessage errorMessage)
        {
            _renewTokenHandler.TokenRenewalResult(errorMessage);
        }

        /// <summary>
        /// An ErrorMessageException becomes a false result with a null seed and a logged warning;
        /// other exceptions pass through.
        /// </summary>
        public bool InitializeOnBoardingOtpSeed(out IOtpSeed otpSeed)
        {
            try
            {
                otpSeed = _remedyActionHandler.InitializeOnBoardingOtpSeed(_identityProvider);
                return true;
            }
            catch (ErrorMessageException e)
            {
                otpSeed = null;
                Log.Warn($"Failed to initialize MFA. Reason: {e.ErrorMessage.Message}");
                return false;
            }
        }

        public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IOtpSeed seed, string otp, Func<bool> isCanceled)
        {
            return await _remedyActionHandler.ValidateOnBoardingOtpAsync(_identityProvider, seed, otp, isCanceled).ConfigureAwait(false);
        }

        #region IDisposable

        /// <summary>
        /// Cleans up the provider handlers held by the renewal and password handlers and stops
        /// listening for token updates. The queue and the listener are left as they are.
        /// </summary>
        public void Dispose()
        {
            _renewTokenHandler.CleanUpProviderHandler();
            _passwordRemedyHandler.CleanUpProviderHandler();
            _tokenProvider.OnEntitlementTokensUpdated -= OnEntitlementTokenUpdatedAsync;
        }

        #endregion
    }
}
