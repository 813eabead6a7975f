using System.Security;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// A certificate (software or smart card) whose private key signs data for the controller.
/// </summary>
public class CertificateProvider(string name, List<CertificatePrioritiesContract> certificatePriorities = null)
    : IdentityProvider(name, TypeName)
{
    public const string TypeName = "certificate";

    private const string CertificateIssue =
        "Login: credentials, certificate and on-boarding OTP handlers, with secure storage, settings and device stand-ins";

    public SecureCertificate SecureCertificate { get; set; }

    /// <summary>The controller's certificate order, when known (null otherwise).</summary>
    public List<CertificatePrioritiesContract> CertificatePriorities { get; } = certificatePriorities;

    /// <summary>The proof of the private key sent with the next authentication.</summary>
    public SignedData SignedData { get; set; }

    /// <summary>A PIN given for a token renewal.</summary>
    public SecureString RenewalPin { get; set; }

    /// <summary>A certificate outside a smart card needs no PIN; a smart card is asked.</summary>
    public SmartCardProperties GetSmartCardProperties()
    {
        if (SecureCertificate?.Purpose != SecureCertificatePurpose.SmartCardReader)
        {
            return new SmartCardProperties(false, false);
        }

        throw new NotImplementedException(CertificateIssue);
    }

    /// <summary>Signs data with the selected certificate's key into SignedData.</summary>
    public void CreateSignedData(SecureString pin)
    {
        throw new NotImplementedException(CertificateIssue);
    }

    public override Task<ProviderDataContract> GetLatestProviderDataContractAsync()
    {
        var contract = CreateContract();
        contract.SignedData = SignedData;
        return Task.FromResult(contract);
    }

    public override void DiscardToken(bool discard = false)
    {
        SignedData = null;
    }

    public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
        IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
        ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
    {
        return new ConnectCertificateLoginHandler(actionCenter, appSettings, controllerLoginApi, this,
            settingsManager, secureStorage, loginData, this);
    }
}
