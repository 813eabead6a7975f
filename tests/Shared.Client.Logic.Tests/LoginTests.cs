using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;
using Shared.Extensions;
using Shared.FIDO2;
using Stubs.Devices;
using Xunit;

namespace Shared.Client.Logic.Tests;

public class LoginTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "login-tests-" + Guid.NewGuid());

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(5)));

    [Fact]
    public void SmartCardSignsOnlyWithTheRightOrCachedPin()
    {
        var card = SmartCardReader.Current.InsertCard("alice", "1234");
        try
        {
            var provider = new CertificateProvider("certs")
            {
                SecureCertificate = new SecureStorage(_folder).FetchAuthenticationCertificates().Single(c => c.Id == card.Thumbprint),
            };
            var properties = provider.GetSmartCardProperties();
            Assert.True(properties.PinRequired && !properties.HardwarePin);

            Assert.Throws<CryptographicException>(() => provider.CreateSignedData("0000".ToSecureString()));
            Assert.Throws<CryptographicException>(() => provider.CreateSignedData(null));

            provider.CreateSignedData("1234".ToSecureString());
            var signed = provider.SignedData;
            var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signed.Certificate));
            Assert.StartsWith(card.Thumbprint + ":", signed.Data);
            Assert.True(certificate.GetECDsaPublicKey()!.VerifyData(Encoding.UTF8.GetBytes(signed.Data),
                Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256));

            provider.SecureCertificate.StoreCertificatePin("1234".ToSecureString());
            provider.CreateSignedData(null);
            provider.SecureCertificate.RemoveCertificatePin();

            SmartCardReader.Current.RemoveCard(card.Thumbprint);
            Assert.Throws<CryptographicException>(() => provider.GetSmartCardProperties());
        }
        finally
        {
            SmartCardReader.Current.RemoveCard(card.Thumbprint);
        }
    }

    [Fact]
    public void StorageKeepsCredentialsEncryptedAcrossInstancesUntilWiped()
    {
        new SecureStorage(_folder).StoreCredentials(new Credentials("bob", new SecureBytes("s3cret!"u8.ToArray())), "p1");
        Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(_folder, "storage.dat")));

        var storage = new SecureStorage(_folder);
        var credentials = storage.FetchCredentials("p1");
        Assert.Equal(("bob", "s3cret!"), (credentials.Username, Encoding.UTF8.GetString(credentials.SecurePassword.ToArray())));
        Assert.False(storage.HasCredentials("p2"));

        storage.Wipe();
        Assert.False(new SecureStorage(_folder).HasCredentials("p1"));
    }

    [Fact]
    public void SettingsFollowALoadedBlob()
    {
        var storage = new SecureStorage(_folder);
        var settings = new SettingsManager(storage) { AutoSaml = false, PinCaching = true };
        storage.StoreCredentials(new Credentials("bob", new SecureBytes([1])), "p1");
        var reloads = 0;
        storage.OnReload += () => reloads++;

        storage.SaveFromBlob("""{"settings":{"AutoSaml":"true","PreferredAuthenticationCertificateName":"alice"},"oidcRefreshTokens":{"idp":"{}"}}""");

        Assert.Equal((true, false, "alice", 1), (settings.AutoSaml, settings.PinCaching, settings.PreferredAuthenticationCertificateName, reloads));
        Assert.Equal(("{}", false), (storage.FetchOidcRefreshToken("idp"), storage.HasCredentials("p1")));
        settings.Wipe();
        Assert.False(settings.AutoSaml);
    }

    [Fact]
    public void Fido2AsksForThePinAgainAfterAWrongOneAndSignsTheChallenge()
    {
        var handler = new Fido2Handler();
        Fido2Authenticator.Current = null;
        Assert.True(handler.IsNull());
        Fido2Authenticator.Current = new Fido2Authenticator("4321");
        try
        {
            var changes = 0;
            handler.OnStateChange += () => changes++;
            handler.Initiate(new FIDO2Otp("challenge-1", true));
            WaitFor(() => handler.Status == Fido2Status.PinRequired && changes > 0);

            handler.Pin = "0000";
            WaitFor(() => handler.Status == Fido2Status.PinRequired && handler.Error.Item1 != null);
            handler.Pin = "4321";
            WaitFor(() => handler.Status == Fido2Status.Success);

            using var result = JsonDocument.Parse(handler.Result);
            var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(result.RootElement.GetProperty("publicKey").GetString()), out _);
            Assert.True(key.VerifyData("challenge-1"u8, Convert.FromBase64String(result.RootElement.GetProperty("signature").GetString()), HashAlgorithmName.SHA256));
        }
        finally
        {
            Fido2Authenticator.Current = null;
        }
    }

    [Fact]
    public void Fido2CancelStopsTheSigning()
    {
        Fido2Authenticator.Current = new Fido2Authenticator("4321");
        try
        {
            var handler = new Fido2Handler();
            handler.Initiate(new FIDO2Otp("challenge-2", false));
            WaitFor(() => handler.Status == Fido2Status.PinRequired);
            handler.Cancel();
            handler.Pin = "4321";
            Thread.Sleep(300);
            Assert.Equal((Fido2Status.Inactive, true, null), (handler.Status, handler.IsCanceled(), handler.Result));
        }
        finally
        {
            Fido2Authenticator.Current = null;
        }
    }
}
