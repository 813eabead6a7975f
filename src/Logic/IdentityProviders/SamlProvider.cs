using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in through a SAML identity provider's page in the browser; the token it returns goes to
/// the controller.
/// </summary>
public class SamlProvider(string name) : IdentityProvider(name, TypeName)
{
    public const string TypeName = "saml";

    /// <summary>The SAML token of the last sign-in, or null.</summary>
    public string Token { get; set; }

    public string Username { get; set; }

    /// <summary>The identity provider's sign-in URL.</summary>
    public string RedirectUrl { get; set; }

    public override bool RequireUiAction => true;

    public override bool CanBrowserLogin() => true;

    public override Task<ProviderDataContract> GetLatestProviderDataContractAsync()
    {
        var contract = CreateContract();
        contract.Token = Token;
        contract.Username = Username;
        return Task.FromResult(contract);
    }

    public override void DiscardToken(bool discard = false)
    {
        Token = null;
    }

    public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
        IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
        ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
    {
        return new ConnectSamlLoginHandler(actionCenter, appSettings, controllerLoginApi, loginData,
            providerHandlerFactory, this);
    }
}
