// Stands in for the VPN driver's JSON-RPC methods: the commands the client sends to the driver.
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using StreamJsonRpc;

namespace Stubs.VpnDriver;

internal class DriverRpcTarget(VpnDriverStandIn driver)
{
    public record DisconnectedGatewayContract([property: JsonPropertyName("site-id")] string SiteId, [property: JsonPropertyName("gw-id")] string GatewayId);

    [JsonRpcMethod("driver-name")]
    public string DriverName() => driver.Name;

    [JsonRpcMethod("site-config")]
    public Task SiteConfigAsync(string id, List<Site> sites) => driver.SetSiteConfigAsync(id, sites ?? []);

    [JsonRpcMethod("set-log-level")]
    public void SetLogLevel(string level) => driver.SetLogLevel(level);

    [JsonRpcMethod("gateway-disconnected")]
    public void GatewayDisconnected(List<DisconnectedGatewayContract> gateways) =>
        driver.GatewaysDisconnected(gateways.Select(gateway => (gateway.SiteId, gateway.GatewayId)));

    [JsonRpcMethod("undeploy")]
    public Task UndeployAsync() => driver.UndeployAsync();

    [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
    public Task SendToAsync(VpnDriverControlChannelMessageContract message) => driver.RelayAsync(message);
}
