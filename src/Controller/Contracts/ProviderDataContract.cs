namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// What the client proves its user with when it asks the controller for a claims token. Only the
/// field(s) of the provider's type are set.
/// </summary>
public class ProviderDataContract
{
    /// <summary>"credentials", "certificate", "saml" or "oidc".</summary>
    public string Type { get; set; }
    /// <summary>The identity provider's name.</summary>
    public string Name { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    /// <summary>SAML or OIDC token.</summary>
    public string? Token { get; set; }
    public SignedData? SignedData { get; set; }
    /// <summary>OIDC refresh token.</summary>
    public string? RefreshToken { get; set; }
}
