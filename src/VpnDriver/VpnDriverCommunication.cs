using System.Text.Json;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The client's side of the VPN driver: sends it commands over VpnRpc and turns what the driver
/// calls (through VpnDriverRpcService) into events and control-channel answers. The driver is
/// ready once linked and it has said hello; while it is paused no site counts as reachable.
/// </summary>
public class VpnDriverCommunication : IVpnDriver
{
    private readonly VpnRpc _rpc;
    private readonly object _lock = new();
    private Dictionary<string, bool> _reachable = new();
    private HashSet<string> _configSites;
    private volatile bool _linked;
    private bool _hello;
    private bool _paused;
    private string _driverName;

    /// <param name="communicationFactory">opens the text stream to the driver</param>
    public VpnDriverCommunication(ITextCommunicationFactory communicationFactory)
    {
        _rpc = new VpnRpc(new VpnDriverRpcService(this), communicationFactory);
        _rpc.OnDisconnected += () =>
        {
            Log.Warn("The link to the VPN driver dropped.");
            LinkDown();
        };
    }

    public event SiteStatusChangedDelegate OnSiteStatusChanged;

    public event ErrorDelegate OnError;

    public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    public event SendToMessageDelegate OnSendToMessage;

    public event SendToErrorDelegate OnSendToError;

    public event ChannelsLostDelegate OnChannelsLost;

    /// <summary>
    /// True from a (re)connect, a hello or a new site configuration until a status report names
    /// exactly the sites of the last configuration sent.
    /// </summary>
    public bool OutOfSync { get; private set; } = true;

    public bool IsLinked => _linked;

    /// <summary>
    /// The name the driver gives (asked once per hello); null while not linked or when it does not answer.
    /// </summary>
    public string DriverName
    {
        get
        {
            if (_driverName != null || !_linked)
            {
                return _driverName;
            }

            try
            {
                return _driverName = _rpc.Request<string>("driver-name", null);
            }
            catch (Exception e)
            {
                Log.Warn($"The VPN driver did not give its name: {e.GetBaseException().Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// Opens the link to the driver; an IOException when that fails.
    /// </summary>
    public void Connect()
    {
        LinkDown();
        _rpc.Connect();
        _linked = true;
        Log.Info("Linked to the VPN driver.");
    }

    public void Close()
    {
        _rpc.Close();
        LinkDown();
    }

    /// <summary>
    /// Makes the driver drop its site configuration and gateway sessions; the link stays.
    /// </summary>
    public void UnDeploy()
    {
        Call("undeploy", null);
        lock (_lock)
        {
            _configSites = null;
            _reachable = new Dictionary<string, bool>();
            OutOfSync = false;
        }

        OnChannelsLost?.Invoke(null);
    }

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        lock (_lock)
        {
            _configSites = siteConfig.Sites.Select(site => site.Id).ToHashSet();
            OutOfSync = true;
        }

        _rpc.Notification("site-config", siteConfig);
    }

    public void SetLogLevel(LogLevel logLevel)
    {
        _rpc.Notification("set-log-level", new { level = logLevel.ToString().ToLowerInvariant() });
    }

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
    {
        _rpc.Notification("gateway-disconnected", new { gateways = disconnectedSites });
    }

    public bool CanReach(string siteId)
    {
        lock (_lock)
        {
            return _linked && _hello && !_paused && _reachable.GetValueOrDefault(siteId);
        }
    }

    public void SendTo(string id, string siteId, JsonDocument message)
    {
        Call("send-to", new VpnDriverControlChannelMessageContract { Id = id, SiteId = siteId, Message = message });
    }

    public void Dispose()
    {
        Close();
    }

    public void HandleError(VpnErrorCode code, string message)
    {
        Log.Error($"VPN driver error {code}: {message}");
        OnError?.Invoke(code, message);
    }

    /// <summary>
    /// Takes the driver's site status: confirms the configuration when the sites match it, and
    /// drops the control channels of a site that was reachable and is no longer.
    /// </summary>
    public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
    {
        sites ??= new Dictionary<string, SiteStatus>();
        List<string> lost;
        lock (_lock)
        {
            var reachable = sites.ToDictionary(site => site.Key, site => site.Value?.Reachable == true);
            lost = _reachable.Where(site => site.Value && !reachable.GetValueOrDefault(site.Key)).Select(site => site.Key).ToList();
            _reachable = reachable;
            OutOfSync = _configSites == null ? OutOfSync : !_configSites.SetEquals(sites.Keys);
        }

        lost.ForEach(siteId => OnChannelsLost?.Invoke(siteId));
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
    }

    public void HandleOnLogDelegate(string message)
    {
        Log.Info($"[driver] {message}");
    }

    public void HandleOnSendToMessage(string id, string siteId, object message)
    {
        // A copy: the link may reuse the memory of the incoming message once this call returns.
        var element = message is JsonElement json ? json.Clone() : JsonSerializer.SerializeToElement(message);
        OnSendToMessage?.Invoke(id, siteId, element);
    }

    public void HandleOnSendToError(string id, string siteId)
    {
        Log.Warn($"The VPN driver could not deliver message '{id}' to site '{siteId}'.");
        OnSendToError?.Invoke(id, siteId);
    }

    public void HandlePauseResume(bool pause)
    {
        Log.Info(pause ? "The VPN driver paused." : "The VPN driver resumed.");
        lock (_lock)
        {
            _paused = pause;
        }
    }

    public void HandleNetworkIdleStatus(uint idle)
    {
        OnNetworkIdleStatus?.Invoke(idle);
    }

    /// <summary>
    /// A (re)started driver: it is ready, and needs the site configuration again.
    /// </summary>
    public void HandleHello()
    {
        Log.Info("The VPN driver said hello.");
        lock (_lock)
        {
            _hello = true;
            _driverName = null;
            OutOfSync = true;
        }
    }

    private void LinkDown()
    {
        bool wasLinked;
        lock (_lock)
        {
            wasLinked = _linked;
            _linked = _hello = _paused = false;
            _reachable = new Dictionary<string, bool>();
            _driverName = null;
            OutOfSync = true;
        }

        if (wasLinked)
        {
            OnChannelsLost?.Invoke(null);
        }
    }

    /// <summary>
    /// A request the driver must acknowledge; any failure is an IOException.
    /// </summary>
    private void Call(string method, object parameters)
    {
        if (!_linked)
        {
            throw new IOException("The VPN driver is not linked.");
        }

        try
        {
            _rpc.Request(method, parameters, CommunicationHelper.DefaultTimeoutMilliseconds);
        }
        catch (Exception e) when (e is not IOException)
        {
            throw new IOException($"The VPN driver did not take '{method}': {e.GetBaseException().Message}", e);
        }
    }
}
