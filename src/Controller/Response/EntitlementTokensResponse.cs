using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Response;

/// <summary>
/// The entitlement tokens (one a site) issued for a claims token.
/// </summary>
public class EntitlementTokensResponse
{
    /// <summary>The token texts.</summary>
    public List<string> EntitlementTokens { get; set; } = new();
    public string? MessageOfTheDay { get; set; }
    public ControllerDefinedClientSettings? ClientSettings { get; set; }

    /// <summary>The gateways of the entitled sites.</summary>
    public List<GatewayContract>? Gateways { get; set; }
}
