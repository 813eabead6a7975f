/*
 * Base for the Connect login handlers. It holds the settings, the controller login API and the
 * login data, and makes sure the controller is initialized before any call that uses it.
 * LoginAsync and FetchProviderDetails both call Initialize first. LoginAsync turns an IOException
 * into an IOErrorMessageException with a connection message, which derived handlers treat
 * specially during auto login. It also records the onboarding OTP message before rethrowing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public abstract class ConnectLoginHandler<T>
        : LoginHandler<T> where T : class, ILoginAction, new()
    {
        protected readonly AppSettings AppSettings;

        protected readonly IControllerLoginApi LoginApi;

        protected readonly LoginData LoginData;
        private readonly AuthenticationDisplayMessages _displayMessages;

        /// <summary>
        /// Uses the default display messages. The certificate handler passes its own through the
        /// other constructor.
        /// </summary>
        protected ConnectLoginHandler(
            IActionCenter actionCenter,
            AppSettings appSettings,
            IControllerLoginApi loginApi,
            LoginData loginData)
            : this(actionCenter, appSettings, loginApi, loginData, new AuthenticationDisplayMessages())
        {
        }
        /// <summary>
        /// Serializes the controller initialization check with Dispose.
        /// </summary>
        private readonly object _lock = new();
        protected ConnectLoginHandler(
            IActionCenter actionCenter,
            AppSettings appSettings,
            IControllerLoginApi loginApi,
            LoginData loginData,
            AuthenticationDisplayMessages displayMessages)
            : base(actionCenter)
        {
            AppSettings = appSettings;
            LoginApi = loginApi;
            LoginData = loginData;
            _displayMessages = displayMessages;
        }

        protected async Task LoginAsync()
        {
            try
            {
                Initialize(LoginData);
                await LoginApi.LoginAsync(LoginData, _displayMessages);
            }
            catch (OnBoardingOtpException ex)
            {
                // The OTP message is stored on LoginData before the exception is rethrown to the
                // derived handler.
                LoginData.OnBoardingOtpMessage = ex.OtpMessage;
                throw;
            }
            catch (IOException)
            {
                throw new IOErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
            }
        }

        protected ProviderNameObject? FetchProviderDetails()
        {
            Initialize(LoginData);
            return LoginApi.GetProviderDetails(LoginData.IdentityProvider.Name);
        }

        /// <summary>
        /// Check and initialization run under one lock, so concurrent callers initialize at most
        /// once. Only the controller URL and provider name are passed, and the out values are
        /// discarded.
        /// </summary>
        private void Initialize(LoginData loginData)
        {
            lock (_lock)
            {
                if (!LoginApi.IsControllerInitialized())
                {
                    LoginApi.InitializeController(
                      loginData.ControllerUrl, null,
                      loginData.IdentityProvider.Name,
                      null,
                      out _, out _, out _);
                }
            }
        }

        protected IOtpSeed? InitializeOnBoardingOtpSeed()
        {
            return LoginApi.InitializeOnBoardingOtpSeed();
        }
        /// <summary>
        /// Takes the same lock, so disposal waits for an initialization that is still running.
        /// </summary>
        public override void Dispose()
        {
            lock (_lock)
            {
                base.Dispose();
            }
        }
    }
}
