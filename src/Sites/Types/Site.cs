using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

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
    public List<Gateway.Types.Gateway> Gateways { get; init; } = [];
}
