namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Proof of a certificate's private key: <see cref="Data"/> signed with it.
/// </summary>
public class SignedData
{
    /// <summary>The signer's certificate, base64 DER.</summary>
    public string Certificate { get; set; }
    /// <summary>The signed text.</summary>
    public string Data { get; set; }
    /// <summary>The signature over the UTF-8 bytes of <see cref="Data"/>, base64.</summary>
    public string Signature { get; set; }
}
