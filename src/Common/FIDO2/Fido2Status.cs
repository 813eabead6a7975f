namespace Shared.FIDO2;

/// <summary>
/// Where a FIDO2 sign-in with a security key stands.
/// </summary>
public enum Fido2Status
{
    Inactive,
    PinRequired,
    WaitingForAuthenticator,
    Success,
    Error
}
