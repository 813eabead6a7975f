namespace Shared.Client.Logic.Components.Controller.Request;

/// <summary>
/// Asks the controller for a VPN certificate, sent back as a PKCS#12 protected with <see cref="Password"/>.
/// </summary>
public class VpnCertificateRequest
{
    public string Password { get; set; }
}
