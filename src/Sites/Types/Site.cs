using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

using Shared.Client.Logic.Components.Gateway.Types;

/// <summary>
/// One site of the site configuration.
/// </summary>
public class Site
{
    [JsonPropertyName("id")]
    public string Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; }

    [JsonPropertyName("gateways")]
    public List<Gateway> Gateways { get; init; } = [];

    [JsonPropertyName("connection-brokers")]
    public List<ConnectionBroker> ConnectionBrokers { get; init; } = [];
}
