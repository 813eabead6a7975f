using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;
using Stubs.Devices;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// A certificate (software or smart card) whose private key signs data for the controller.
/// </summary>
public class CertificateProvider(string name, List<CertificatePrioritiesContract> certificatePriorities = null)
    : IdentityProvider(name, TypeName)
{
    public const string TypeName = "certificate";

    public SecureCertificate SecureCertificate { get; set; }

    /// <summary>The controller's certificate order, when known (null otherwise).</summary>
    public List<CertificatePrioritiesContract> CertificatePriorities { get; } = certificatePriorities;

    /// <summary>The proof of the private key sent with the next authentication.</summary>
    public SignedData SignedData { get; set; }

    /// <summary>A PIN given for a token renewal.</summary>
    public SecureString RenewalPin { get; set; }

    /// <summary>A certificate outside a smart card needs no PIN; a smart card's reader is asked.</summary>
    /// <exception cref="CryptographicException">no reader, or the card is not in it</exception>
    public SmartCardProperties GetSmartCardProperties()
    {
        if (SecureCertificate?.Purpose != SecureCertificatePurpose.SmartCardReader)
        {
            return new SmartCardProperties(false, false);
        }

        var reader = Reader;
        return new SmartCardProperties(reader.HardwarePin, reader.PinRequired(SecureCertificate.Id));
    }

    /// <summary>
    /// Signs "&lt;certificate id&gt;:&lt;UTC time, ISO 8601&gt;" with the selected certificate's key into
    /// SignedData (smart card: ECDSA SHA-256; own key: RSA PKCS#1 SHA-256 or ECDSA SHA-256). Without
    /// <paramref name="pin"/> the renewal PIN, then the cached PIN is used.
    /// </summary>
    /// <exception cref="CryptographicException">no certificate or key, or a wrong PIN</exception>
    public void CreateSignedData(SecureString pin)
    {
        var certificate = SecureCertificate ?? throw new CryptographicException("No certificate is selected.");
        var data = $"{certificate.Id}:{DateTime.UtcNow:O}";
        var bytes = Encoding.UTF8.GetBytes(data);
        byte[] signature;
        if (certificate.Purpose == SecureCertificatePurpose.SmartCardReader)
        {
            pin ??= RenewalPin ?? certificate.FetchCertificatePin();
            signature = Reader.Sign(certificate.Id, pin == null ? null : new NetworkCredential("", pin).Password, bytes);
        }
        else if (certificate.Certificate.GetRSAPrivateKey() is { } rsa)
        {
            signature = rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        else
        {
            signature = (certificate.Certificate.GetECDsaPrivateKey()
                         ?? throw new CryptographicException("The certificate has no private key."))
                .SignData(bytes, HashAlgorithmName.SHA256);
        }

        SignedData = new SignedData
        {
            Certificate = Convert.ToBase64String(certificate.Certificate.RawData),
            Data = data,
            Signature = Convert.ToBase64String(signature),
        };
    }

    private static SmartCardReader Reader =>
        SmartCardReader.Current ?? throw new CryptographicException("No smart card reader was found.");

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
