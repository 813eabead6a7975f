// Stands in for the controller's certificate sign-in check: the client proves it holds the private
// key of its certificate by signing "<certificate thumbprint>:<UTC time, ISO 8601>" with it; the
// user is the certificate's subject common name, and the certificate must be issued by one of the
// card CAs the settings trust.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Stubs.Controller;

public static class CertificateSignIn
{
    /// <summary>How far the signed time may be from the controller's clock.</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>The user the signed data proves: thumbprint, fresh time, valid signature and trusted certificate; else null.</summary>
    public static ControllerUser Check(ControllerSettings settings, ProviderDataContract data)
    {
        if (data?.SignedData is not { Certificate: not null, Data: not null, Signature: not null } signed)
        {
            return null;
        }

        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signed.Certificate));
            var parts = signed.Data.Split(':', 2);
            var now = DateTime.UtcNow;
            if (parts.Length != 2 || !string.Equals(parts[0], certificate.Thumbprint, StringComparison.OrdinalIgnoreCase)
                || !DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var time)
                || (now - time).Duration() > MaxClockSkew
                || !IssuedByCardCa(settings, certificate))
            {
                return null;
            }

            var bytes = Encoding.UTF8.GetBytes(signed.Data);
            var signature = Convert.FromBase64String(signed.Signature);
            using var ecdsa = certificate.GetECDsaPublicKey();
            using var rsa = ecdsa == null ? certificate.GetRSAPublicKey() : null;
            var valid = ecdsa?.VerifyData(bytes, signature, HashAlgorithmName.SHA256)
                        ?? rsa?.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ?? false;
            var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
            return valid ? settings.FindUser(name) : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>The chain ends at a trusted card CA, and every certificate in it is valid now.</summary>
    private static bool IssuedByCardCa(ControllerSettings settings, X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(settings.CardIssuers.ToArray());
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }
}
