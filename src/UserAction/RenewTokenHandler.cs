/*
 * Drives one sign-in renewal prompt. A renewal event builds a provider handler for the client's
 * own identity provider, asks it for a renewal action and shows that action. When the provider
 * signs in automatically, the action is submitted straight away. ProcessAsync stores a new
 * password or PIN on the provider, or starts an external SAML or OIDC renewal, and then runs the
 * event's completion callback. TokenRenewalResult later either shows a success check and clears
 * the state, or puts the error on the same action and shows it again.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.UserAction
{
    public class RenewTokenHandler : UserActionLifeCycleHandler
    {
        private ProviderHandler _providerHandler;
        private Action _done;
        private RenewUserAction _renewUserAction;

        public RenewTokenHandler(UserActionLifeCycleLogic logic) : base(logic) { }

        public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            // Other events are ignored, and so is a second renewal while one is pending.
            // _renewUserAction is cleared only by a successful TokenRenewalResult.
            if (action is not TokenRenewalConsumable consumable || _renewUserAction != null)
            {
                return Task.CompletedTask;
            }

            _done = consumable.Done;
            // Guid.Empty makes the logic use the client's own identity provider instead of looking
            // one up by id. A null result means no handler could be built, and nothing is shown.
            _providerHandler = Logic.CreateProviderHandler(Guid.Empty);

            if (_providerHandler == null)
            {
                return Task.CompletedTask;
            }

            _renewUserAction = _providerHandler.CreateRenewAction();

            RequestAction(_renewUserAction, props);

            // Providers that sign in on their own need no typed input, so the action is submitted
            // right after it is shown.
            if (_providerHandler is IAutoAuth { AutoAuth: true })
            {
                _renewUserAction.Submit();
            }

            return Task.CompletedTask;
        }

        public override Task ProcessAsync(IUserAction action)
        {
            if (action is not RenewUserAction) return Task.CompletedTask;

            switch (action)
            {
                // The new password replaces the stored one and the username is kept. If the
                // provider type does not match the action, no case applies and the callback below
                // still runs.
                case RenewCredentialsAction credentialAction when _providerHandler.Provider is CredentialProvider provider:
                    provider.Credentials = new Credentials(provider.Credentials.Username, credentialAction.Password);
                    break;
                case RenewCertificatePinAction certificateAction when _providerHandler.Provider is CertificateProvider
                    {
                    } certificateProvider:
                    certificateProvider.RenewalPin = certificateAction.Pin.ToSecureString();
                    break;
                case RenewSamlTokenAction or RenewOidcTokenAction:
                    HandleExternal(action);
                    return Task.CompletedTask;
            }

            _done();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The submitted action is first shown as not processing. When the external renewal calls
        /// back, the provider handler is cleaned up, the renewal action is shown again as
        /// processing and completion is signalled.
        /// </summary>
        private void HandleExternal(IUserAction action)
        {
            _providerHandler.RenewToken(() =>
            {
                _providerHandler?.CleanUp();
                Logic.RequestNewInput(_renewUserAction, true);
                _done();
                return;
            });

            Logic.RequestNewInput(action, false);
        }

        /// <summary>
        /// Takes null on success, or an error to show on the pending action so the user can try
        /// again. It does nothing when no renewal is pending.
        /// </summary>
        public void TokenRenewalResult(Ui.Types.ErrorMessage errorMessage)
        {
            if (_renewUserAction == null)
            {
                return;
            }

            if (errorMessage == null)
            {
                ShowSuccessfulFeedback(_renewUserAction);
                _renewUserAction = null;
                _done = null;
                CleanUpProviderHandler();
                return;
            }

            _renewUserAction.ErrorMessage = errorMessage;
            Logic.RequestNewInput(_renewUserAction, false);
        }

        public void CleanUpProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }
    }
}
