using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The site configuration the VPN driver needs: every entitled site with its gateways.
/// </summary>
public class SiteConfig
{
    /// <summary>
    /// The configuration's id; the same fixed id that DisconnectedGateway sends.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "staticid";

    [JsonPropertyName("sites")]
    public List<Site> Sites { get; init; } = [];
}
