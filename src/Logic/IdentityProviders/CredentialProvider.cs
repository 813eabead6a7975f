using System.Text;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// User name and password.
/// </summary>
public class CredentialProvider(string name) : IdentityProvider(name, TypeName)
{
    public const string TypeName = "credentials";

    public Credentials Credentials { get; set; }

    public bool RememberMe { get; set; }

    public override Task<ProviderDataContract> GetLatestProviderDataContractAsync()
    {
        var contract = CreateContract();
        contract.Username = Credentials?.Username;
        var password = Credentials?.SecurePassword?.ToArray();
        contract.Password = password == null ? null : Encoding.UTF8.GetString(password);
        if (password != null)
        {
            Array.Clear(password);
        }

        return Task.FromResult(contract);
    }

    public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
        IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
        ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
    {
        return new ConnectCredentialsLoginHandler(actionCenter, appSettings, controllerLoginApi, secureStorage,
            settingsManager, loginData, this);
    }
}
