/*
 * Runs certificate login. It loads the authentication certificates from secure storage, sorts them
 * by priorities fetched from the controller, and preselects one on the form. On each submitted
 * form it picks a certificate, decides whether to ask for a PIN, signs data and calls the shared
 * LoginAsync. Each failure path sets an error, usually clears the PIN, and shows the form again
 * through RequestNewInput. Success stores the settings and the cached PIN, disposes the PIN and
 * finishes in LoggingIn or OnBoardingOtp. The chosen certificate goes to _provider, which is
 * written to the setup, while PIN storage, smart card queries and signing go through
 * _certificateProvider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectCertificateLoginHandler
        : ConnectLoginHandler<CertificateLoginAction>
    {
        private readonly CertificateProvider _provider;
        /// <summary>
        /// Priorities that order and preselect certificates. They are taken from the certificate
        /// provider at construction, fetched from the controller only when still null, and fetched
        /// again on refresh.
        /// </summary>
        private List<CertificatePrioritiesContract>? _certificatePriorities;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly CertificateProvider _certificateProvider;
        /// <summary>
        /// The last loaded list, which starts empty. In service mode HandleInputAsync matches names
        /// only against this list, so it finds nothing until a load has filled it.
        /// </summary>
        private List<SecureCertificate> _certificates = [];
        /// <summary>
        /// Compared to action.Pin by reference, since SecureString does not overload equality.
        /// </summary>
        private SecureString? _cachedPin;

        public ConnectCertificateLoginHandler(IActionCenter actionCenter,
            AppSettings appSettings,
            IControllerLoginApi loginApi,
            CertificateProvider provider,
            ISettingsManager settingsManager,
            ISecureStorage secureStorage,
            LoginData loginData,
            CertificateProvider certificateProvider)
            : base(actionCenter, appSettings, loginApi, loginData, new CertificateAuthenticationDisplayMessages())
        {
            _provider = provider;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _certificatePriorities = _certificateProvider.CertificatePriorities;
        }

        /// <summary>
        /// Service mode always allows auto login. Otherwise both the caller's flag and the AutoSaml
        /// setting must be true.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            if (_settingsManager.IsService)
            {
                return true;
            }

            return allowAutoLogin && AppSettings.AutoSaml;
        }

        protected override void HandleCancel(CertificateLoginAction action)
        {
            // Nothing
        }

        protected override void DefaultActionData(CertificateLoginAction action)
        {
            // Priorities must be set before GetCertificates, because its sort uses them.
            _certificatePriorities ??= GetCertificatePriorities();

            _certificates = GetCertificates(out var error);

            // On a load error only the message is set, and the form's list, selection and PIN are
            // left unchanged.
            if (error != null)
            {
                action.ErrorMessage = error;
                return;
            }

            action.Certificates = _certificates;
            // The list is rebuilt on each load, so the earlier selection is found by Id rather
            // than by reference.
            var certificate = _certificates.Find(cert => cert.Id == _provider.SecureCertificate?.Id);
            action.SelectedCertificate = certificate;
            _certificateProvider.SecureCertificate = certificate;

            if (_settingsManager.PinCaching)
            {
                action.UsePinCaching = true;
                // This prefills the stored PIN of the matched certificate. If nothing matched, the
                // null-conditional call leaves Pin null.
                action.Pin = _certificateProvider.SecureCertificate?.FetchCertificatePin();
            }

            // The PIN the form opens with, so a changed selection can tell it from one the answer gives.
            _cachedPin = action.Pin;

            if (certificate == null)
            {
                // Only the form gets the fallback here. _certificateProvider.SecureCertificate
                // stays null and no PIN was fetched for this certificate.
                action.SelectedCertificate = FindDefaultCertificate(_certificates);
            }
        }

        /// <summary>
        /// Fallback order: the first certificate matching the priorities, then the first smart card
        /// reader certificate, then the first in the list. The result is null only for an empty
        /// list. For example, with no priority match in [software certificate, smart card
        /// certificate], the smart card one is chosen.
        /// </summary>
        private SecureCertificate? FindDefaultCertificate(List<SecureCertificate> secureCertificates)
        {
            var secureCertificate = secureCertificates.GetFirstPrioritizedCertificate(_certificatePriorities);

            secureCertificate ??= secureCertificates.Find(cert => cert.Purpose == SecureCertificatePurpose.SmartCardReader);

            secureCertificate ??= secureCertificates.FirstOrDefault();

            return secureCertificate;
        }

        protected override async Task HandleInputAsync(CertificateLoginAction action)
        {
            // Refresh reloads priorities and certificates and shows the form again without
            // signing. Load errors are discarded, so a failure leaves an empty list. The user's
            // selection is kept if its Id is still present.
            if (action.Refresh)
            {
                // The flag is reset so the next submission attempts a login instead of refreshing
                // again.
                action.Refresh = false;
                _certificatePriorities = GetCertificatePriorities();
                _certificates = GetCertificates(out _);

                if (!_certificates.Exists(cert => action.SelectedCertificate?.Id == cert.Id))
                {
                    action.SelectedCertificate = FindDefaultCertificate(_certificates);
                }

                action.Certificates = _certificates;
                RequestNewInput(action);
                return;
            }

            // In service mode the form's selection is ignored. The certificate is chosen by the
            // configured name, compared case-insensitively in the current culture. Among several
            // with that name, the first matching the priorities wins, otherwise the first one.
            // With no name configured, _provider keeps the certificate it already had.
            if (_settingsManager.IsService)
            {
                var preferredCertificateName = _settingsManager.PreferredAuthenticationCertificateName;

                if (!string.IsNullOrEmpty(preferredCertificateName))
                {
                    var preferredCertificates = _certificates
                        .Where(cert => string.Equals(cert.Name, preferredCertificateName, StringComparison.CurrentCultureIgnoreCase))
                        .ToList();

                    _provider.SecureCertificate = preferredCertificates.GetFirstPrioritizedCertificate(_certificatePriorities)
                        ?? preferredCertificates.FirstOrDefault();
                }
            }
            else
            {
                _provider.SecureCertificate = action.SelectedCertificate;
            }

            // This covers both an empty selection and a configured name that matched nothing.
            if (_provider.SecureCertificate == null)
            {
                Log.Info("No authentication certificate found.");
                action.Pin = null;
                action.ErrorMessage = new ErrorMessage("No authentication certificate found.");
                RequestNewInput(action);
                return;
            }

            // The cached PIN is dropped before this attempt, from the store, and from the form while it
            // is the one the form opened with, so CreateSignedData cannot reuse it. A PIN given with the
            // new selection is kept; the flag is cleared so a PIN typed afterwards is used too.
            if (action.CleanPin)
            {
                _certificateProvider.SecureCertificate?.RemoveCertificatePin();
                if (action.Pin == _cachedPin)
                {
                    action.Pin = null;
                }

                action.CleanPin = false;
            }

            action.UsePinCaching = _settingsManager.PinCaching;

            // With caching turned off the PIN dialog is hidden, and the setting is read again on
            // every attempt.
            if (!action.UsePinCaching && action.ShowPinUi)
            {
                action.ShowPinUi = false;
            }

            SmartCardProperties smartCardProperties;
            try
            {
                // A CryptographicException here stops the attempt and shows its message before any
                // signing is tried.
                smartCardProperties = _certificateProvider.GetSmartCardProperties();
            }
            catch (CryptographicException exception)
            {
                Log.Error("Error while getting smartcard properties. " + exception.Message);
                Log.Debug(exception.ToString());
                action.Pin = null;
                action.ErrorMessage = new ErrorMessage(exception.Message);
                RequestNewInput(action);
                return;
            }

            // PIN prompting happens only when caching is on or the card has no hardware PIN entry.
            // Otherwise the code goes straight to signing with action.Pin, which may be null.
            if (action.UsePinCaching || !smartCardProperties.HardwarePin)
            {
                var pinRequired = smartCardProperties.PinRequired;

                // Cancelling the PIN dialog clears the PIN and both flags and shows the form again
                // without signing.
                if (action.CancelPinUi)
                {
                    action.Pin = null;
                    action.ShowPinUi = false;
                    action.CancelPinUi = false;
                    RequestNewInput(action);
                    return;
                }

                // The dialog is opened once. On the next submission ShowPinUi is already true, so
                // this check does not fire again even if no PIN was typed.
                if (pinRequired && action.Pin == null && !action.CancelPinUi && !action.ShowPinUi)
                {
                    action.ShowPinUi = true;
                    RequestNewInput(action);
                    return;
                }
            }

            // Cleared first so the null check after CreateSignedData reflects this call only, not
            // an earlier attempt.
            _certificateProvider.SignedData = null;

            try
            {
                _certificateProvider.CreateSignedData(action.Pin);
            }
            catch (CryptographicException exception)
            {
                Log.Warn("Failed to sign data using certificate: " + exception.Message);
                Log.Debug(exception.ToString());
                // Signing failed, so the stored PIN is removed and cannot be used on the next
                // attempt.
                CleanSettings();
                action.ErrorMessage = new ErrorMessage(exception.Message);
                action.Pin = null;
                RequestNewInput(action);

                return;
            }

            // No exception but no signed data: the PIN is cleared and the form is shown again,
            // with no new error message set here.
            if (_certificateProvider.SignedData == null)
            {
                action.Pin = null;
                RequestNewInput(action);
                return;
            }

            try
            {
                // Only after a successful login is SignedData cleared, the provider saved, the PIN
                // cached if enabled and then disposed, before Finish.
                await LoginAsync();
                _certificateProvider.SignedData = null;
                StoreSettings(action);
                CleanUp(action);
                Finish(LoginState.LoggingIn);
                return;
            }
            catch (OnBoardingOtpException ex)
            {
                // Onboarding means the certificate was accepted, so settings are stored before the
                // OTP seed is requested. If the seed request fails, control falls through to
                // RequestNewInput with that error.
                StoreSettings(action);
                LoginData.OnBoardingOtpMessage = ex.OtpMessage;
                AppSettings.Setup.UpdateIdentityProvider(_provider);

                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    CleanUp(action);
                    Finish(LoginState.OnBoardingOtp);
                    return;
                }
                catch (ErrorMessageException errorMessageException)
                {
                    _certificateProvider.SignedData = null;
                    action.Pin = null;
                    action.ErrorMessage = errorMessageException.ErrorMessage;
                }
            }
            catch (IOErrorMessageException ex)
            {
                // During auto login the IO error is shown in authenticating mode and rethrown to
                // the caller. That skips the clearing of SignedData and the PIN below.
                if (AutoLoginOngoing)
                {
                    action.ErrorMessage = ex.ErrorMessage;
                    action.AutoLoginOngoing = true;
                    RequestNewInput(action, authenticating: true);
                    throw;
                }

                _certificateProvider.SignedData = null;
                action.Pin = null;
                action.ErrorMessage = ex.ErrorMessage;
            }
            catch (ErrorMessageException ex)
            {
                _certificateProvider.SignedData = null;
                action.Pin = null;
                action.ErrorMessage = ex.ErrorMessage;
            }

            // Every caught failure that is not rethrown ends here, with SignedData and the PIN
            // already cleared in its branch.
            RequestNewInput(action);
        }

        /// <summary>
        /// Any exception, including a failure of controller initialization, is logged as a warning
        /// and yields an empty list, so certificates still load without priorities.
        /// </summary>
        private List<CertificatePrioritiesContract> GetCertificatePriorities()
        {
            try
            {
                return FetchProviderDetails()?.CertificatePriorities ?? new List<CertificatePrioritiesContract>();
            }
            catch (Exception exception)
            {
                Log.Warn("Failed to download additional certificate provider details: '" + exception.Message + "'");
            }

            return new List<CertificatePrioritiesContract>();
        }

        /// <summary>
        /// Three failure kinds return an empty list with an error. A CryptographicException carries
        /// its own message, while a missing native library and an unsupported operation map to
        /// display texts. Other exceptions propagate to the caller.
        /// </summary>
        private List<SecureCertificate> GetCertificates(out ErrorMessage? error)
        {
            error = null;
            var certificates = new List<SecureCertificate>();
            try
            {
                certificates = _secureStorage.FetchAuthenticationCertificates()
                    .SortCertificates(_certificatePriorities);
            }
            catch (CryptographicException exception)
            {
                Log.Error($"Failed to get the list of certificates. " + exception.Message);
                Log.Debug(exception.ToString());
                error = new ErrorMessage(exception.Message);
                return certificates;
            }
            catch (DllNotFoundException)
            {
                error = new ErrorMessage(DisplayMessages.CertificateLibraryError);
                return certificates;
            }
            catch (NotImplementedException)
            {
                error = new ErrorMessage(DisplayMessages.CertificateNotSupported);
                return certificates;
            }

            return certificates;
        }

        /// <summary>
        /// The PIN is cached only when caching was enabled for this attempt and a PIN was given.
        /// </summary>
        private void StoreSettings(CertificateLoginAction action)
        {
            AppSettings.Setup.UpdateIdentityProvider(_provider);

            if (action.UsePinCaching && action.Pin != null)
            {
                _certificateProvider.SecureCertificate.StoreCertificatePin(action.Pin);
            }
        }

        protected override void CleanUp(CertificateLoginAction action)
        {
            // This disposes the PIN the action holds. It is called only on the finishing paths,
            // after StoreSettings has cached the PIN.
            action.Pin?.Dispose();
        }

        private void CleanSettings()
        {
            // This removes the cached PIN of the certificate currently set on
            // _certificateProvider.
            _certificateProvider.SecureCertificate.RemoveCertificatePin();
        }

        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
        }
    }
}
