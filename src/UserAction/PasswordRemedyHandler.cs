/*
 * Turns enter-password remedies into provider-specific password actions and validates what the
 * user supplies. That can be credentials, a certificate signature with or without a PIN, or a
 * token from an external SAML or OIDC sign-in. ConsumeAsync has a provider handler build the
 * action. ProcessAsync dispatches on the action type to a method that builds an EnterPasswordInfo
 * and passes it to ValidateEnterPassword. That method shows success, or sets the error and
 * requests input again.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.UserAction
{
    public class PasswordRemedyHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
    {
        /// <summary>
        /// Set only by the external sign-in flow. It is shared by all actions of this handler and
        /// cleared on cancel or before each new renewal.
        /// </summary>
        private ProviderHandler? _providerHandler;

        public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            switch (action)
            {
                case RemedyEnterPassword enterPassword:
                    var providerHandler = Logic.CreateProviderHandler(enterPassword.RemedyProperties.ProviderId);
                    // When no provider handler can be created, the remedy is dropped without an
                    // action.
                    if (providerHandler is null)
                    {
                        return Task.CompletedTask;
                    }
                    var passwordAction = providerHandler.CreateEnterPasswordAction(enterPassword.ActionIdentifier, enterPassword.Message, enterPassword.RemedyProperties, enterPassword.GroupId);
                    RequestAction(passwordAction, props);
                    // The provider handler used in ConsumeAsync is a local, so this cleanup
                    // targets only a handler left over from an external sign-in.
                    passwordAction.OnCancel += CleanUpProviderHandler;
                    break;
            }
            return Task.CompletedTask;
        }

        public void CleanUpProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        /// <summary>
        /// Replaces any earlier provider handler and renews the saved token. In the callback, a
        /// missing SAML token or missing OIDC tokens give an internal error. Otherwise the
        /// provider's token is used to validate. The handler is cleaned up before validation in
        /// both cases.
        /// </summary>
        private void HandleEnterPasswordExternalResult(EnterPasswordExternalAction action)
        {
            CleanUpProviderHandler();
            _providerHandler = Logic.CreateProviderHandler(action.RemedyProperties.ProviderId);
            try
            {
                // Use saved token
                _providerHandler?.RenewToken(() =>
                {
                    // The property patterns match only a provider of that type with no token. Any
                    // other provider passes through to the switch below.
                    if (_providerHandler?.Provider is SamlProvider { Token: null }
                        || _providerHandler?.Provider is OidcProvider { HasTokens: false })
                    {
                        CleanUpProviderHandler();
                        action.ErrorMessage = new(DisplayMessages.InternalError);
                        Logic.RequestNewInput(action);
                        return;
                    }
                    EnterPasswordInfo? enterPasswordInfo = null;
                    switch (_providerHandler?.Provider)
                    {
                        case SamlProvider saml:
                            enterPasswordInfo = EnterPasswordInfo.Saml(action.RemedyProperties, saml.Token!);
                            break;
                        case OidcProvider oidc:
                            enterPasswordInfo = EnterPasswordInfo.Oidc(action.RemedyProperties, oidc.IdToken!);
                            break;
                    }
                    CleanUpProviderHandler();
                    // For a provider that is neither SAML nor OIDC there is nothing to validate,
                    // and the callback ends without requesting input.
                    if (enterPasswordInfo is null)
                    {
                        return;
                    }
                    // Marks the action as processing before the validation runs.
                    Logic.RequestNewInput(action, true);
                    ValidateEnterPassword(action, enterPasswordInfo);
                });

            }
            catch (ErrorMessageException ime)
            {
                Log.Warn($"SAML token renewal failed '{ime.Message}'");
                action.ErrorMessage = ime.ErrorMessage;
            }
            // Runs after RenewToken returns, including after a caught error, so the UI refreshes
            // with any error message set above.
            Logic.RequestNewInput(action);
        }

        private void HandleEnterPasswordCredentialResult(EnterPasswordCredentialsAction credentialsAction)
        {
            var enterPasswordInfo = EnterPasswordInfo.Credentials(credentialsAction.RemedyProperties, credentialsAction.Password);
            ValidateEnterPassword(credentialsAction, enterPasswordInfo);
        }

        private void HandleEnterPasswordCertificateResult(EnterPasswordCertificateAction certificationAction)
        {
            try
            {
                // The signing function is created before validation, so a PIN or certificate
                // failure surfaces here and is caught below.
                var enterPasswordInfo = EnterPasswordInfo.Certificate(certificationAction.RemedyProperties, certificationAction.CreateSignedDataFunction());
                ValidateEnterPassword(certificationAction, enterPasswordInfo);
            }
            catch (CryptographicCachedPinException ccpe)
            {
                Log.Info($"Failed to authenticate using PIN with reason '{ccpe.Message}'");
                certificationAction.ErrorMessage = new(DisplayMessages.InvalidCertificatePinError);
                Logic.RequestNewInput(certificationAction);
            }
            catch (CryptographicException ce)
            {
                certificationAction.ErrorMessage = new(ce.Message);
                Logic.RequestNewInput(certificationAction);
            }
        }

        private void HandleEnterPasswordCertificatePinResult(EnterPasswordCertificatePinAction certificationAction)
        {
            try
            {
                // Same as the certificate path, except the signing function is given the PIN the
                // user entered.
                var enterPasswordInfo = EnterPasswordInfo.Certificate(certificationAction.RemedyProperties, certificationAction.CreateSignedDataFunction(certificationAction.Pin));
                ValidateEnterPassword(certificationAction, enterPasswordInfo);
            }
            catch (CryptographicCachedPinException ccpe)
            {
                Log.Info($"Failed to authenticate using PIN with reason '{ccpe.Message}'");
                certificationAction.ErrorMessage = new(DisplayMessages.InvalidCertificatePinError);
                Logic.RequestNewInput(certificationAction);
            }
            catch (CryptographicException ce)
            {
                certificationAction.ErrorMessage = new(ce.Message);
                Logic.RequestNewInput(certificationAction);
            }
        }

        /// <summary>
        /// Shared end step for every password path. Success shows feedback. Failure copies the
        /// returned error to the action and requests input again.
        /// </summary>
        private void ValidateEnterPassword(IUserAction enterPasswordAction, EnterPasswordInfo enterPasswordInfo)
        {
            if (Logic.ValidateEnterPassword(enterPasswordInfo, out var errorMessage))
            {
                ShowSuccessfulFeedback(enterPasswordAction);
                return;
            }
            enterPasswordAction.ErrorMessage = errorMessage;
            Logic.RequestNewInput(enterPasswordAction);
        }

        public override Task ProcessAsync(IUserAction action)
        {
            // These checks are separate ifs, so an action whose type matches more than one of them
            // runs each matching handler in turn.
            if (action is EnterPasswordCredentialsAction credentialsAction)
            {
                HandleEnterPasswordCredentialResult(credentialsAction);
            }
            if (action is EnterPasswordExternalAction externalAction)
            {
                HandleEnterPasswordExternalResult(externalAction);
            }
            if (action is EnterPasswordCertificateAction certificateAction)
            {
                HandleEnterPasswordCertificateResult(certificateAction);
            }
            if (action is EnterPasswordCertificatePinAction pinCertificateAction)
            {
                HandleEnterPasswordCertificatePinResult(pinCertificateAction);
            }
            return Task.CompletedTask;
        }
    }
}
