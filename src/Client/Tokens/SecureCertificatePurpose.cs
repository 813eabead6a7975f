namespace Shared.Client.Tokens;

/// <summary>
/// Where an authentication certificate and its private key live.
/// </summary>
public enum SecureCertificatePurpose
{
    CertificateStore,
    SmartCardReader
}
