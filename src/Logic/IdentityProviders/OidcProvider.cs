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
/// Sign-in through an OIDC identity provider in the browser; the ID token, or a stored refresh
/// token, goes to the controller.
/// </summary>
public class OidcProvider(string name, ProviderNameObject details = null) : IdentityProvider(name, TypeName)
{
    public const string TypeName = "oidc";

    // Where the login handler keeps the refresh token.
    private ISecureStorage _secureStorage;

    public string IdToken { get; set; }

    public string RefreshToken { get; set; }

    public string Username { get; set; }

    /// <summary>The provider's endpoints and client id, from the controller.</summary>
    public ProviderNameObject Details { get; private set; } = details;

    /// <summary>True with an ID token or a refresh token to authenticate with.</summary>
    public bool HasTokens => !string.IsNullOrEmpty(IdToken) || !string.IsNullOrEmpty(RefreshToken);

    public override bool RequireUiAction => true;

    public override bool CanBrowserLogin() => true;

    public void UpdateDetails(ProviderNameObject details)
    {
        Details = details;
    }

    public override Task<ProviderDataContract> GetLatestProviderDataContractAsync()
    {
        var contract = CreateContract();
        contract.Token = IdToken;
        contract.RefreshToken = RefreshToken;
        contract.Username = Username;
        return Task.FromResult(contract);
    }

    /// <summary>Drops the ID token; with <paramref name="discard"/> the refresh token too, the stored one included.</summary>
    public override void DiscardToken(bool discard = false)
    {
        IdToken = null;
        if (discard)
        {
            RefreshToken = null;
            _secureStorage?.RemoveOidcRefreshToken(Name);
        }
    }

    public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
        IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
        ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
    {
        _secureStorage = secureStorage;
        return new ConnectOidcLoginHandler(secureStorage, actionCenter, appSettings, controllerLoginApi, loginData,
            providerHandlerFactory, this);
    }
}
