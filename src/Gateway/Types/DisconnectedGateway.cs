/*
 * JSON payload naming a site and a gateway, serialised as "site-id" and "gw-id" alongside a fixed
 * "id".
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

public class DisconnectedGateway
{
    [JsonPropertyName("id")]
    public readonly string ConfigId;
    [JsonPropertyName("site-id")]
    public readonly string SiteId;
    [JsonPropertyName("gw-id")]
    public readonly string GatewayId;

    public DisconnectedGateway(string siteId, string gatewayId)
    {
        // Every instance carries this same constant id.
        ConfigId = "staticid";
        SiteId = siteId;
        GatewayId = gatewayId;
    }
}
