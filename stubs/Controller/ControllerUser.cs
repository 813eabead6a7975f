// Stands in for a user account of the controller: password, entitled sites and second factor.
namespace Stubs.Controller;

public class ControllerUser
{
    public string Name { get; set; }
    public string Password { get; set; }

    /// <summary>When the password expires; within two weeks of it a sign-in warns.</summary>
    public DateTime? PasswordExpires { get; set; }

    /// <summary>Site ids the user gets an entitlement token for.</summary>
    public List<string> Sites { get; set; } = [];

    /// <summary>Second factor asked at sign-in: null, "Secret" (TOTP), "RadiusChallenge", "Push" or "Fido2".</summary>
    public string Otp { get; set; }

    /// <summary>TOTP secret (base32), sent to the user at enrolment.</summary>
    public string TotpSecret { get; set; }

    /// <summary>The code the RADIUS server expects in each challenge round; more than one is a re-challenge.</summary>
    public List<string> RadiusCodes { get; set; } = [];

    /// <summary>Registered FIDO2 public key (base64 SubjectPublicKeyInfo); null registers one at the next FIDO2 sign-in.</summary>
    public string Fido2PublicKey { get; set; }
}
