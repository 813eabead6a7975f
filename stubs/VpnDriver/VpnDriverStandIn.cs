// Stands in for the VPN driver: a JSON-RPC peer on a loopback TCP port (the other end of the
// client's VpnRpc). It says hello, keeps the site configuration, reports the sites' status, relays
// send-to messages to each site's gateway (GatewayStandIn), and sends the client what a test asks.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Communication.Rpc.Factory;
using StreamJsonRpc;

namespace Stubs.VpnDriver;

public class VpnDriverStandInSettings
{
    public string Address { get; init; } = "127.0.0.1";

    /// <summary>0 takes a free port.</summary>
    public int Port { get; init; }

    public string Name { get; init; } = "vpn-driver-stand-in";

    /// <summary>The controller's token key (HMAC-SHA256); null leaves signatures unchecked.</summary>
    public byte[] TokenKey { get; init; }

    /// <summary>The control-channel API version the gateways speak.</summary>
    public int ApiVersion { get; init; } = 1;
}

public class VpnDriverStandIn(VpnDriverStandInSettings settings) : IDisposable
{
    private static readonly string[] LogLevels = ["trace", "debug", "info", "warn", "error"];
    private readonly TcpListener _listener = new(IPAddress.Parse(settings.Address), settings.Port);
    private readonly object _lock = new();
    private readonly Dictionary<string, GatewayStandIn> _gateways = new();
    private readonly HashSet<string> _down = [];
    private readonly List<VpnDriverControlChannelMessageContract> _held = [];
    private readonly List<string> _disconnected = [];
    private string _configId = "staticid";
    private bool _hold;
    private JsonRpc _client;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public string Name => settings.Name;

    public string LogLevel { get; private set; } = "info";

    public IReadOnlyList<string> SiteIds { get { lock (_lock) return _gateways.Keys.ToList(); } }

    /// <summary>"site/gateway" for each gateway the client said is disconnected.</summary>
    public IReadOnlyList<string> DisconnectedGateways { get { lock (_lock) return _disconnected.ToList(); } }

    public GatewayStandIn Gateway(string siteId) { lock (_lock) return _gateways.GetValueOrDefault(siteId); }

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public void Dispose()
    {
        _listener.Stop();
        DropClient();
    }

    /// <summary>Closes the link to the client (as a driver restart would).</summary>
    public void DropClient()
    {
        lock (_lock)
        {
            _client?.Dispose();
            _client = null;
        }
    }

    /// <summary>While held, gateway answers wait for ReleaseAnswers.</summary>
    public void HoldAnswers() { lock (_lock) _hold = true; }

    public async Task ReleaseAnswersAsync()
    {
        List<VpnDriverControlChannelMessageContract> held;
        lock (_lock)
        {
            _hold = false;
            held = _held.ToList();
            _held.Clear();
        }

        foreach (var answer in held)
        {
            await NotifyAsync("send-to", answer);
        }
    }

    /// <summary>
    /// A gateway that is down makes the driver fail its messages (send-to-error) and then report its
    /// site unreachable; a gateway back up is reported reachable at once.
    /// </summary>
    public Task SetGatewayDownAsync(string siteId, bool down)
    {
        lock (_lock)
        {
            _ = down ? _down.Add(siteId) : _down.Remove(siteId);
        }

        return down ? Task.CompletedTask : ReportStatusAsync();
    }

    /// <summary>Sends the client a driver call (pause, resume, network-idle-status, error, ...).</summary>
    public Task NotifyAsync(string method, object arguments = null)
    {
        JsonRpc client;
        lock (_lock)
        {
            client = _client;
        }

        return client == null ? Task.CompletedTask
            : arguments == null ? client.NotifyAsync(method) : client.NotifyWithParameterObjectAsync(method, arguments);
    }

    /// <summary>Sends a driver log line when its level is at or above the level the client set.</summary>
    public Task LogAsync(string level, string message) =>
        Array.IndexOf(LogLevels, level) >= Array.IndexOf(LogLevels, LogLevel) ? NotifyAsync("log", new { message }) : Task.CompletedTask;

    /// <summary>A message the site's gateway sends of its own (such as a remedy).</summary>
    public Task SendFromGatewayAsync(string siteId, object message) => NotifyAsync("send-to", new VpnDriverControlChannelMessageContract
    {
        Id = Guid.NewGuid().ToString("N"), SiteId = siteId, Message = JsonSerializer.SerializeToDocument(message),
    });

    internal void SetLogLevel(string level) => LogLevel = Array.IndexOf(LogLevels, level) >= 0 ? level : LogLevel;

    internal Task SetSiteConfigAsync(string id, List<Site> sites)
    {
        lock (_lock)
        {
            _configId = id;
            foreach (var siteId in _gateways.Keys.Except(sites.Select(site => site.Id)).ToList())
            {
                _gateways.Remove(siteId);
            }

            foreach (var site in sites.Where(site => !_gateways.ContainsKey(site.Id)))
            {
                _gateways[site.Id] = new GatewayStandIn(site.Id, settings);
            }
        }

        return ReportStatusAsync();
    }

    internal void GatewaysDisconnected(IEnumerable<(string SiteId, string GatewayId)> gateways)
    {
        foreach (var (siteId, gatewayId) in gateways)
        {
            Gateway(siteId)?.DropSession();
            lock (_lock) _disconnected.Add($"{siteId}/{gatewayId}");
        }
    }

    internal async Task RelayAsync(VpnDriverControlChannelMessageContract message)
    {
        var gateway = Gateway(message.SiteId);
        bool down;
        lock (_lock) down = _down.Contains(message.SiteId);
        if (gateway == null || down)
        {
            await NotifyAsync("send-to-error", new { id = message.Id, siteId = message.SiteId });
            await ReportStatusAsync();
            return;
        }

        var answer = gateway.Handle(message.Message.RootElement);
        if (answer == null)
        {
            return;
        }

        var reply = new VpnDriverControlChannelMessageContract { Id = message.Id, SiteId = message.SiteId, Message = JsonSerializer.SerializeToDocument(answer) };
        lock (_lock)
        {
            if (_hold)
            {
                _held.Add(reply);
                return;
            }
        }

        await NotifyAsync("send-to", reply);
    }

    private Task ReportStatusAsync()
    {
        Dictionary<string, SiteStatus> sites;
        string id;
        lock (_lock)
        {
            id = _configId;
            sites = _gateways.Keys.ToDictionary(siteId => siteId, siteId => new SiteStatus { Reachable = !_down.Contains(siteId) });
        }

        return NotifyAsync("status", new { id, sites });
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var socket = await _listener.AcceptSocketAsync();
                var rpc = JsonRpcFactory.CreateJsonRpc(new NetworkStream(socket, ownsSocket: true), "VpnDriverStandIn", new DriverRpcTarget(this));
                lock (_lock)
                {
                    _client?.Dispose();
                    _client = rpc;
                }

                rpc.StartListening();
                try
                {
                    await rpc.NotifyAsync("hello");
                }
                catch (Exception e) when (e is ConnectionLostException or ObjectDisposedException or IOException)
                {
                    // the client left at once
                }
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            // stopped
        }
    }

    internal Task UndeployAsync()
    {
        lock (_lock)
        {
            _gateways.Clear();
        }

        return ReportStatusAsync();
    }
}
