/*
 * Builds login handlers from a LoginData. A provider login is built by the identity provider
 * itself, using the dependencies held here. An on-boarding OTP login gets a handler chosen by the
 * runtime type of the seed. Every dependency comes in through the constructor and is passed on
 * unchanged, and the factory keeps no other state.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Login.Handler.Factory;

public class LoginHandlerFactory {
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly IActionCenter _actionCenter;
    private readonly AppSettings _appSettings;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly ControllerLoginApi _controllerLoginApi;
    /// <summary>
    /// The single Fido2Handler held here is passed to each FIDO2 on-boarding handler this factory
    /// creates, and each of those resets it in its constructor.
    /// </summary>
    private readonly Fido2Handler _fido2Handler;

    public LoginHandlerFactory(ProviderHandlerFactory providerHandlerFactory, IActionCenter actionCenter, AppSettings appSettings, ISettingsManager settingsManager, ISecureStorage secureStorage, ControllerLoginApi controllerLoginApi, Fido2Handler fido2Handler) {
        _providerHandlerFactory = providerHandlerFactory;
        _actionCenter = actionCenter;
        _appSettings = appSettings;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _controllerLoginApi = controllerLoginApi;
        _fido2Handler = fido2Handler;
    }

    public ILoginHandler CreateFromProvider(LoginData loginData) {
        return loginData.IdentityProvider.CreateLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, _providerHandlerFactory, _settingsManager, _secureStorage, loginData);
    }

    /// <summary>
    /// Push seeds and FIDO2 seeds get their own handlers. Any other seed, including a null one
    /// because a type pattern never matches null, falls through to the handler for a typed code.
    /// </summary>
    public ConnectLoginHandler<OnBoardingOtpAction> CreateOnBoardingOtpLoginHandler(LoginData loginData) {
        if (loginData.OnBoardingOtpSeed is PushOtp) {
            return new OnboardingOtpPushLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, loginData);
        } else if (loginData.OnBoardingOtpSeed is FIDO2Otp) {
            return new OnboardingOtpFido2LoginHandler(_actionCenter, _appSettings, _controllerLoginApi, _fido2Handler, loginData);
        }

        return new OnboardingOtpLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, loginData);
    }
}
