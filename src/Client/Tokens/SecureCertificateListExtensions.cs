using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// Orders certificates by the controller's priorities: a certificate matches a priority when its
/// issuer (full name or simple name) equals the priority's Issuer; a lower Priority comes first.
/// </summary>
public static class SecureCertificateListExtensions
{
    /// <summary>Matching certificates by priority, then the others, each in their given order.</summary>
    public static List<SecureCertificate> SortCertificates(this IEnumerable<SecureCertificate> certificates,
        List<CertificatePrioritiesContract> priorities)
    {
        return certificates.OrderBy(cert => PriorityOf(cert, priorities) ?? int.MaxValue).ToList();
    }

    /// <summary>The matching certificate with the best priority, or null when none matches.</summary>
    public static SecureCertificate GetFirstPrioritizedCertificate(this IEnumerable<SecureCertificate> certificates,
        List<CertificatePrioritiesContract> priorities)
    {
        return certificates
            .Select(cert => (cert, priority: PriorityOf(cert, priorities)))
            .Where(entry => entry.priority != null)
            .OrderBy(entry => entry.priority)
            .Select(entry => entry.cert)
            .FirstOrDefault();
    }

    private static int? PriorityOf(SecureCertificate certificate, List<CertificatePrioritiesContract> priorities)
    {
        if (priorities == null)
        {
            return null;
        }

        var issuer = certificate.Certificate.Issuer;
        var issuerName = certificate.Certificate.GetNameInfo(X509NameType.SimpleName, true);
        return priorities
            .Where(p => string.Equals(p.Issuer, issuer, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(p.Issuer, issuerName, StringComparison.OrdinalIgnoreCase))
            .Select(p => (int?)p.Priority)
            .Min();
    }
}
