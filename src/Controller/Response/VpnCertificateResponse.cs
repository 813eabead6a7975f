namespace Shared.Client.Logic.Components.Controller.Response;

/// <summary>
/// The client's VPN certificate with its private key.
/// </summary>
public class VpnCertificateResponse
{
    /// <summary>PKCS#12, base64, protected with the password of the request.</summary>
    public string Certificate { get; set; }
}
