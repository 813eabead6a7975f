// Stands in for the controller's certificate authority: a CA and a next CA made at start, an
// HTTPS server certificate (127.0.0.1, localhost) signed by each, and VPN certificates signed by
// the CA in use.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Stubs.Controller;

public class ControllerCertificates
{
    private readonly X509Certificate2[] _cas = [CreateCa("Stand-in Controller CA"), CreateCa("Stand-in Controller Next CA")];
    private readonly X509Certificate2[] _servers;

    public ControllerCertificates()
    {
        _servers = _cas.Select(CreateServerCertificate).ToArray();
    }

    /// <summary>The CA in use: 0 the first one, 1 the next one (after a CA change).</summary>
    public int Active { get; set; }

    public X509Certificate2 ServerCertificate => _servers[Active];

    public string CaPem(int index) => _cas[index].ExportCertificatePem();

    /// <summary>Lowercase hex SHA-256 of the CA certificate.</summary>
    public string Fingerprint(int index) => Convert.ToHexStringLower(SHA256.HashData(_cas[index].RawData));

    /// <summary>A client certificate for the user with its key, as base64 PKCS#12 protected with the password.</summary>
    public string IssueVpnCertificate(string user, string password)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={user}", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        using var certificate = Sign(request, _cas[Active], 30);
        using var withKey = certificate.CopyWithPrivateKey(key);
        return Convert.ToBase64String(withKey.Export(X509ContentType.Pfx, password));
    }

    private static X509Certificate2 CreateCa(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    }

    private static X509Certificate2 CreateServerCertificate(X509Certificate2 ca)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = Sign(request, ca, 365);
        using var withKey = certificate.CopyWithPrivateKey(key);
        // Through PKCS#12, so the TLS server can use the key on every platform.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }

    private static X509Certificate2 Sign(CertificateRequest request, X509Certificate2 ca, int days)
    {
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        return request.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(days), RandomNumberGenerator.GetBytes(16));
    }
}
