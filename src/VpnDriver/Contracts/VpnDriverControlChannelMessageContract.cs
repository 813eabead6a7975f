/*
 * Describes a control-channel message for a site; Message is kept as a raw JsonDocument rather
 * than a typed object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

public class VpnDriverControlChannelMessageContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("site-id")]
    public string SiteId { get; set; }

    [JsonPropertyName("message")]
    public JsonDocument Message { get; set; }
}
