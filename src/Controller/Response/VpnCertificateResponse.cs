namespace Shared.Client.Logic.Components.Controller.Response;

/// <summary>
/// The client's VPN certificate with its private key.
/// </summary>
public class VpnCertificateResponse
{
    /// <summary>PKCS#12, base64.</summary>
    public string Certificate { get; set; }
    /// <summary>Password of the PKCS#12.</summary>
    public string Password { get; set; }
}
