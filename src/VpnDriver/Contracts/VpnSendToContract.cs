/*
 * Single parameter object of the driver's send-to call; the lowercase properties map to the wire
 * names, including site-id.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

public class VpnSendToContract
{
    [JsonPropertyName("id")]
    public string id { get; set; }
    [JsonPropertyName("message")]
    public object message { get; set; }
    [JsonPropertyName("site-id")]
    public string siteId { get; set; }
}
