using System.Diagnostics;
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

public static class JsonRpcFactory
{
    /// <summary>
    /// A JSON-RPC link over <paramref name="communication"/>: one JSON message a line, System.Text.Json,
    /// with <paramref name="target"/>'s public methods (named by their JsonRpcMethod attribute) answering
    /// incoming calls. The caller starts it with StartListening.
    /// </summary>
    public static JsonRpc CreateJsonRpc(Stream communication, string name, object target)
    {
        // The site configuration types carry their wire names on public fields.
        var formatter = new SystemTextJsonFormatter();
        formatter.JsonSerializerOptions.IncludeFields = true;
        var handler = new NewLineDelimitedMessageHandler(communication, communication, formatter);
        var rpc = new JsonRpc(handler) { TraceSource = new TraceSource(name) };
        rpc.AddLocalRpcTarget(target);
        return rpc;
    }
}
