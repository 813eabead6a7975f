/*
 * Checks how the gateway configuration types are serialized and compared. SendToDriverAsync sends
 * a JSON-RPC notification from one end of an in-memory duplex pair and reads the raw bytes at the
 * other end, so the assertions see property names, their order and their values exactly as
 * written. The equality tests pin down that Gateway and ConnectionBroker compare by their fields
 * while DisconnectedGateway compares only to itself.
 */
using System.Text;
using System.Text.Json;
using Nerdbank.Streams;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Communication.Rpc.Factory;
using Xunit;

namespace Shared.Client.Logic.Tests;

// The site configuration types as the driver receives them, and their equality.
public class GatewayTypesTests
{
    // Sends the value over a link made as the driver link makes it; returns the "params" the driver gets.
    private static async Task<JsonElement> SendToDriverAsync(object parameter)
    {
        // The two streams are connected: what rpc writes into client is read back from driver.
        var (client, driver) = FullDuplexStream.CreatePair();
        using var rpc = JsonRpcFactory.CreateJsonRpc(client, "test", new object());
        rpc.StartListening();
        await rpc.NotifyWithParameterObjectAsync("site-config", parameter);
        var text = new StringBuilder();
        var buffer = new byte[4096];
        // Reads until the text between the first '{' and the last '}' parses. A partial message
        // throws JsonException, or ArgumentOutOfRangeException when a brace is still missing and
        // IndexOf gives -1, and then the loop reads more. Each read waits at most ten seconds, and
        // a read of 0 fails the test.
        while (true)
        {
            var read = await driver.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.NotEqual(0, read);
            text.Append(Encoding.UTF8.GetString(buffer, 0, read));
            var s = text.ToString();
            try
            {
                // Clone detaches the params element from the JsonDocument it was parsed into.
                return JsonDocument.Parse(s[s.IndexOf('{')..(s.LastIndexOf('}') + 1)]).RootElement.GetProperty("params").Clone();
            }
            catch (Exception e) when (e is JsonException or ArgumentOutOfRangeException)
            {
                // not the whole message yet
            }
        }
    }

    /// <summary>
    /// Names come back in the order the properties were written, so the assertions also check the
    /// order.
    /// </summary>
    private static string[] Names(JsonElement e) => e.EnumerateObject().Select(p => p.Name).ToArray();

    [Fact]
    public async Task TypesReachTheDriverWithTheirWireNames()
    {
        var sent = await SendToDriverAsync(new
        {
            gateway = new Gateway("gw1", "10.0.0.1", "udp", 2),
            broker = new ConnectionBroker("cb1", "cb.local:443"),
            disconnected = new List<DisconnectedGateway> { new("site1", "gw1") },
        });

        var gateway = sent.GetProperty("gateway");
        Assert.Equal(["id", "address", "protocol", "weight"], Names(gateway));
        Assert.Equal(2, gateway.GetProperty("weight").GetInt32());
        Assert.Equal(["id", "address"], Names(sent.GetProperty("broker")));
        Assert.Equal("cb1", sent.GetProperty("broker").GetProperty("id").GetString());

        var disconnected = sent.GetProperty("disconnected")[0];
        // The disconnected entry carries a fixed id next to the two given ids, which appear under
        // hyphenated names.
        Assert.Equal("staticid", disconnected.GetProperty("id").GetString());
        Assert.Equal("site1", disconnected.GetProperty("site-id").GetString());
        Assert.Equal("gw1", disconnected.GetProperty("gw-id").GetString());
    }

    [Fact]
    public void GatewaysAreEqualOnlyWhenAllFourFieldsAre()
    {
        var gateway = new Gateway("gw1", "10.0.0.1", "udp", 2);
        var same = new Gateway("gw1", "10.0.0.1", "udp", 2);
        Assert.True(gateway == same && gateway.Equals((object)same));
        Assert.Equal(gateway.GetHashCode(), same.GetHashCode());
        // Each entry differs from gateway in exactly one field. The set therefore holds the four
        // others plus a single entry for gateway and same, five in all.
        Gateway[] others = [new("gw2", "10.0.0.1", "udp", 2), new("gw1", "10.0.0.2", "udp", 2), new("gw1", "10.0.0.1", "tcp", 2), new("gw1", "10.0.0.1", "udp", 3)];
        Assert.All(others, other => Assert.True(gateway != other && !gateway.Equals((object)other)));
        Assert.False(gateway.Equals(null));
        Assert.Equal(5, new HashSet<Gateway>(others) { gateway, same }.Count);
    }

    [Fact]
    public void BrokersAreEqualByIdAndAddressAndDisconnectedGatewaysOnlyToThemselves()
    {
        var broker = new ConnectionBroker("cb1", "cb.local:443");
        Assert.True(broker == new ConnectionBroker("cb1", "cb.local:443"));
        Assert.True(broker != new ConnectionBroker("cb2", "cb.local:443"));
        Assert.True(broker != new ConnectionBroker("cb1", "cb.local:444"));
        // A default ConnectionBroker equals one built from two nulls. A Gateway with the same id
        // and address is never equal to a broker.
        Assert.True(default(ConnectionBroker) == new ConnectionBroker(null, null));
        Assert.False(broker.Equals(new Gateway("cb1", "cb.local:443", null, 0)));

        var disconnected = new DisconnectedGateway("site1", "gw1");
        Assert.Equal(disconnected, disconnected);
        // Two DisconnectedGateways with equal fields are still unequal: only the same instance
        // compares equal.
        Assert.NotEqual(disconnected, new DisconnectedGateway("site1", "gw1"));
    }
}
