namespace Shared.Client.Logic.Components.Controller.Response;

/// <summary>
/// The controller's CA certificate and, during a CA change, the next one.
/// </summary>
public class CaCertificateResponse
{
    /// <summary>PEM.</summary>
    public string Certificate { get; set; }
    /// <summary>PEM, or null when no CA change is under way.</summary>
    public string? NextCertificate { get; set; }
}
