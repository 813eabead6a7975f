using System.Collections.Concurrent;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.Tokens;

/// <summary>
/// An authentication certificate with its private key. A cached PIN is kept in memory by
/// certificate id, so it survives a reload of the certificate list.
/// </summary>
public class SecureCertificate
{
    private static readonly ConcurrentDictionary<string, SecureString> PinCache = new();

    public X509Certificate2 Certificate { get; }

    /// <summary>The certificate's thumbprint.</summary>
    public string Id { get; }

    /// <summary>The subject's simple name.</summary>
    public string Name { get; }

    public SecureCertificatePurpose Purpose { get; }

    public SecureCertificate(X509Certificate2 certificate, SecureCertificatePurpose purpose)
    {
        Certificate = certificate;
        Id = certificate.Thumbprint;
        Name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        Purpose = purpose;
    }

    /// <summary>A copy of the cached PIN, or null.</summary>
    public SecureString FetchCertificatePin()
    {
        return PinCache.TryGetValue(Id, out var pin) ? pin.Copy() : null;
    }

    /// <summary>Caches a copy, so the caller may dispose its PIN.</summary>
    public void StoreCertificatePin(SecureString pin)
    {
        var copy = pin.Copy();
        copy.MakeReadOnly();
        PinCache.AddOrUpdate(Id, copy, (_, old) =>
        {
            old.Dispose();
            return copy;
        });
    }

    public void RemoveCertificatePin()
    {
        if (PinCache.TryRemove(Id, out var pin))
        {
            pin.Dispose();
        }
    }

    public override string ToString() => $"{Name} ({Id})";
}
