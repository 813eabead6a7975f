using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// How the user proves who they are to the controller: credentials, certificate, SAML or OIDC.
/// </summary>
public abstract class IdentityProvider
{
    protected IdentityProvider(string name, string type)
    {
        Name = name;
        Type = type;
    }

    public string Name { get; }

    /// <summary>"credentials", "certificate", "saml" or "oidc".</summary>
    public string Type { get; }

    /// <summary>True when a new claims token needs the user (a sign-in through the browser).</summary>
    public virtual bool RequireUiAction => false;

    public virtual bool CanBrowserLogin() => false;

    /// <summary>What the controller needs to authenticate the user now.</summary>
    public abstract Task<ProviderDataContract> GetLatestProviderDataContractAsync();

    /// <summary>Drops the token held for the controller; <paramref name="discard"/> drops a stored one too.</summary>
    public virtual void DiscardToken(bool discard = false)
    {
    }

    /// <summary>The login handler of this kind of provider.</summary>
    public abstract ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
        IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
        ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData);

    /// <exception cref="ProviderNotSupportedException">unknown provider type</exception>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
    {
        return contract.Type?.ToLowerInvariant() switch
        {
            CredentialProvider.TypeName => new CredentialProvider(contract.Name),
            CertificateProvider.TypeName => new CertificateProvider(contract.Name, contract.CertificatePriorities),
            SamlProvider.TypeName => new SamlProvider(contract.Name) { RedirectUrl = contract.RedirectUrl },
            OidcProvider.TypeName => new OidcProvider(contract.Name, contract),
            _ => throw new ProviderNotSupportedException($"Identity provider type '{contract.Type}' is not supported")
        };
    }

    protected ProviderDataContract CreateContract() => new() { Type = Type, Name = Name };

    public override string ToString() => $"{Type} '{Name}'";
}
