using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Request;

/// <summary>
/// A remedy answered for the session's claims token (Bearer): an OTP for the remedy's provider, or
/// the proof an enter-password remedy asks for (password, signed data or SAML/OIDC token) in
/// <see cref="ProviderData"/>. A success gives a new claims token.
/// </summary>
public class RemedyRequest
{
    /// <summary>The remedy's identity provider; Guid.Empty is the session's own.</summary>
    public Guid ProviderId { get; set; }
    public string ClaimSuffix { get; set; }
    public string Otp { get; set; }
    public string? RadiusState { get; set; }
    public ProviderDataContract? ProviderData { get; set; }
}
