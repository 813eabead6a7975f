namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An identity provider as the controller describes it.
/// </summary>
public class ProviderNameObject
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    /// <summary>"credentials", "certificate", "saml" or "oidc".</summary>
    public string Type { get; set; }

    /// <summary>SAML: the identity provider's sign-in URL.</summary>
    public string? RedirectUrl { get; set; }

    /// <summary>OIDC: the authorization endpoint.</summary>
    public string? AuthorizationEndpoint { get; set; }
    /// <summary>OIDC: the token endpoint.</summary>
    public string? TokenEndpoint { get; set; }
    /// <summary>OIDC: the client id the client signs in as.</summary>
    public string? ClientId { get; set; }
    /// <summary>OIDC: the scopes to ask for, space separated.</summary>
    public string? Scope { get; set; }

    /// <summary>Certificate: how to order the user's certificates.</summary>
    public List<CertificatePrioritiesContract> CertificatePriorities { get; set; } = new();
}
