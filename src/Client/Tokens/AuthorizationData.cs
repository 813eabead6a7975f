using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The controller's answer to an entitlement request: a token per site and what comes with them.
/// </summary>
public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; init; } = [];

    public string MessageOfTheDay { get; init; }

    public ControllerDefinedClientSettings ClientSettings { get; init; }

    /// <summary>The gateways of the entitled sites.</summary>
    public List<GatewayContract> Gateways { get; init; } = [];
}
