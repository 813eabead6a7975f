namespace Shared.Client.Resources;

/// <summary>
/// Texts for a failed certificate sign-in.
/// </summary>
public class CertificateAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => "The certificate was not accepted.";
}
