// Stands in for a smart-card reader and its inserted cards: each card holds a certificate whose
// private key (kept on the card) signs only after the card's PIN was checked. A reader with a PIN
// pad asks the pad for the PIN when the computer gives none.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Stubs.Devices;

public class SmartCardReader
{
    private sealed record Card(X509Certificate2 Certificate, ECDsa Key, string Pin);

    private static readonly ConcurrentDictionary<string, X509Certificate2> Issuers = new();
    private readonly ConcurrentDictionary<string, Card> _cards = new();

    /// <summary>The reader attached to this machine (null: none).</summary>
    public static SmartCardReader Current { get; set; } = new();

    /// <summary>The PIN pad: returns the PIN the user types on the reader; null when the reader has none.</summary>
    public Func<string> PinPad { get; set; }

    public bool HardwarePin => PinPad != null;

    /// <summary>The certificates (public part) of the inserted cards.</summary>
    public List<X509Certificate2> Certificates => _cards.Values.Select(card => card.Certificate).ToList();

    /// <summary>
    /// Makes a card with a new ECDSA P-256 key and a client certificate "CN=<paramref name="subject"/>"
    /// issued by "CN=<paramref name="issuer"/>", inserts it and returns its certificate.
    /// A null <paramref name="pin"/> makes a card that needs none.
    /// </summary>
    public X509Certificate2 InsertCard(string subject, string pin, string issuer = "Card CA")
    {
        var ca = Authority(issuer);
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={subject}", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1),
            RandomNumberGenerator.GetBytes(8));
        var certificate = X509CertificateLoader.LoadCertificate(issued.RawData);
        _cards[certificate.Thumbprint] = new Card(certificate, key, pin);
        return certificate;
    }

    /// <summary>The certificate (public part) of the CA "CN=<paramref name="issuer"/>" that issues cards, for a server to trust.</summary>
    public static X509Certificate2 Issuer(string issuer = "Card CA") => X509CertificateLoader.LoadCertificate(Authority(issuer).RawData);

    private static X509Certificate2 Authority(string issuer) => Issuers.GetOrAdd(issuer, name =>
    {
        var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest($"CN={name}", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    });

    public void RemoveCard(string thumbprint) => _cards.TryRemove(thumbprint, out _);

    /// <exception cref="CryptographicException">no such card in the reader</exception>
    public bool PinRequired(string thumbprint) => Find(thumbprint).Pin != null;

    /// <summary>Signs <paramref name="data"/> (ECDSA, SHA-256, r|s) with the card's key after checking the PIN.</summary>
    /// <exception cref="CryptographicException">no such card, or a wrong PIN</exception>
    public byte[] Sign(string thumbprint, string pin, byte[] data)
    {
        var card = Find(thumbprint);
        if (card.Pin != null && (pin ?? PinPad?.Invoke()) != card.Pin)
        {
            throw new CryptographicException("The smart card PIN is incorrect.");
        }

        return card.Key.SignData(data, HashAlgorithmName.SHA256);
    }

    private Card Find(string thumbprint) => _cards.TryGetValue(thumbprint ?? "", out var card)
        ? card
        : throw new CryptographicException("The smart card was removed.");
}
