// Stands in for a FIDO2 security key (USB authenticator): a software ECDSA P-256 credential with an
// optional PIN; its assertion is a signature over the relying party's challenge.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Stubs.Devices;

public class Fido2Authenticator(string pin = null)
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>The key plugged into this machine (null: none).</summary>
    public static Fido2Authenticator Current { get; set; }

    public string CredentialId { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    public bool PinSet => pin != null;

    /// <summary>
    /// The assertion as JSON: <c>{"credentialId", "publicKey" (base64 SubjectPublicKeyInfo DER),
    /// "challenge", "signature" (base64 ECDSA SHA-256 r|s over the UTF-8 of the challenge)}</c>.
    /// </summary>
    /// <exception cref="CryptographicException">a wrong PIN</exception>
    public string GetAssertion(string challenge, string givenPin)
    {
        if (PinSet && givenPin != pin)
        {
            throw new CryptographicException("The security key PIN is incorrect.");
        }

        return JsonSerializer.Serialize(new
        {
            credentialId = CredentialId,
            publicKey = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()),
            challenge,
            signature = Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256)),
        });
    }
}
