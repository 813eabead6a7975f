/*
 * Runs username and password login. The form is prefilled from the credentials saved for the
 * current profile. On submit, Credentials are built from either the typed password or the stored
 * one, assigned to the CredentialProvider, and the shared LoginAsync runs. A successful login or
 * an onboarding OTP response stores the remember-me choice and then saves or removes the profile's
 * credentials. Other errors put a message on the form and request new input.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectCredentialsLoginHandler
        : ConnectLoginHandler<CredentialsLoginAction>
    {
        private ISecureStorage _secureStorage;

        private ISettingsManager _settingsManager;

        private CredentialProvider _provider;

        public ConnectCredentialsLoginHandler(
            IActionCenter actionCenter,
            AppSettings appSettings,
            IControllerLoginApi controllerLoginApi,
            ISecureStorage secureStorage,
            ISettingsManager settingsManager,
            LoginData loginData,
            CredentialProvider provider)
            : base(actionCenter, appSettings, controllerLoginApi, loginData)
        {
            _secureStorage = secureStorage;
            _settingsManager = settingsManager;
            _provider = provider;
        }

        protected override void HandleCancel(CredentialsLoginAction action)
        {
            // Nothing
        }

        protected override void DefaultActionData(CredentialsLoginAction action)
        {
            // The stored password is put on the form as is and is null when nothing is saved for
            // the profile.
            action.RememberMe = _provider.RememberMe;
            Credentials? credentials = _secureStorage.FetchCredentials(_settingsManager.Profile);
            action.Username = credentials?.Username;
            action.Password = credentials?.SecurePassword;
            action.UseStoredCredentials = LoginData.UseStoredCredentials;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so login is allowed in service mode, in web mode with
        /// stored credentials, or otherwise when credentials are stored, the caller allows it and
        /// remember-me is set. For example, IsWeb true, stored true and allowAutoLogin false gives
        /// true.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            bool hasCredentialsStored = _secureStorage.HasCredentials(_settingsManager.Profile);
            return _settingsManager.IsService || _settingsManager.IsWeb && hasCredentialsStored
                || (hasCredentialsStored && allowAutoLogin && _provider.RememberMe);
        }

        protected override void RemoveErrorMessages(CredentialsLoginAction action)
        {
        }

        protected override async Task HandleInputAsync(CredentialsLoginAction action)
        {
            var username = action.Username;
            // The password is cloned into a local that is disposed when the method ends, and the
            // form's copy is disposed right away. A missing password becomes SecureBytes.Empty.
            using var password = action.Password?.Clone() ?? SecureBytes.Empty;

            action.Password?.Dispose();

            // An empty username always fails. An empty password fails only when stored credentials
            // are not used, and the generic AuthenticationFailed text is shown.
            if (string.IsNullOrEmpty(username) ||
                (!action.UseStoredCredentials && password.Length == 0))
            {
                Log.Debug("No credentials provided.");
                action.ErrorMessage = new ErrorMessage(new AuthenticationDisplayMessages().AuthenticationFailed);
                RequestNewInput(action);
                return;
            }

            // With stored credentials the typed password is ignored and the profile's password is
            // fetched. If none is stored, passwordCopy is null and an empty password is sent.
            SecureBytes? passwordCopy = action.UseStoredCredentials
                ? _secureStorage.FetchCredentials(_settingsManager.Profile)?.SecurePassword
                : password;

            // Clone gives Credentials its own copy, which stays valid after the local password is
            // disposed.
            var credentials = new Credentials(username, passwordCopy?.Clone() ?? new SecureBytes([]));
            _provider.Credentials = credentials;

            try
            {
                await LoginAsync();
                // Store and keep settings from this action, data should be considered valid
                StoreSettings(action, credentials);
                Finish(LoginState.LoggingIn);
                return;
            }
            catch (OnBoardingOtpException ex)
            {
                LoginData.OnBoardingOtpMessage = ex.OtpMessage;
                // The credentials were accepted, so settings are stored before the OTP seed is
                // requested. If the seed request fails, only its message is shown.
                StoreSettings(action, credentials);

                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                    return;
                }
                catch (ErrorMessageException errorMessageException)
                {
                    action.ErrorMessage = errorMessageException.ErrorMessage;
                }
            }
            catch (IOErrorMessageException ex)
            {
                // During auto login the IO error is shown in authenticating mode and rethrown to
                // the caller.
                if (AutoLoginOngoing)
                {
                    action.ErrorMessage = ex.ErrorMessage;
                    action.AutoLoginOngoing = true;
                    RequestNewInput(action, authenticating: true);
                    throw;
                }
                action.ErrorMessage = ex.ErrorMessage;
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
            }

            RequestNewInput(action);
        }

        /// <summary>
        /// Saves the remember-me choice to the setup, then either stores the credentials for the
        /// profile or removes them.
        /// </summary>
        private void StoreSettings(CredentialsLoginAction action, Credentials credentials)
        {
            if (_settingsManager.IsService)
            {
                // Service will always be configured to not store anything
                return;
            }

            // Enabled and Disabled force the value, Show takes the user's checkbox, and any other
            // value keeps the current setting.
            if (LoginData.ForceKeepMeSignedIn.HasValue)
            {
                // Admin have control over this setting
                _provider.RememberMe = LoginData.ForceKeepMeSignedIn.Value switch
                {
                    Toggle.Enabled => true,
                    Toggle.Disabled => false,
                    Toggle.Show => action.RememberMe,
                    _ => _provider.RememberMe,
                };
            }
            else
            {
                _provider.RememberMe = action.RememberMe;
            }

            // The setup is updated before the credentials are touched, so the remember-me value is
            // persisted in both branches.
            AppSettings.Setup.UpdateIdentityProvider(_provider);

            if (_provider.RememberMe)
            {
                _secureStorage.StoreCredentials(credentials, _settingsManager.Profile);
                return;
            }

            _secureStorage.RemoveCredentials(_settingsManager.Profile);
        }
    }
}
