namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One certificate-selection rule of a certificate identity provider: certificates whose issuer
/// matches <see cref="Issuer"/> are offered in the order of <see cref="Priority"/>.
/// </summary>
public class CertificatePrioritiesContract
{
    public int Priority { get; set; }
    public string Issuer { get; set; }
}
