using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The client's side of the VPN driver: sends it commands over VpnRpc and turns what the driver
/// calls (through VpnDriverRpcService) into events and control-channel answers.
/// </summary>
public class VpnDriverCommunication : IVpnDriver
{
    private const string Issue = "VPN driver link, control channel and gateways, with a driver-and-gateway stand-in";

    public event SiteStatusChangedDelegate OnSiteStatusChanged;

    public event ErrorDelegate OnError;

    public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    public bool OutOfSync => throw new NotImplementedException(Issue);

    public string DriverName => throw new NotImplementedException(Issue);

    public void Connect() => throw new NotImplementedException(Issue);

    public void Close() => throw new NotImplementedException(Issue);

    public void UnDeploy() => throw new NotImplementedException(Issue);

    public void SynchronizeSiteConfig(SiteConfig siteConfig) => throw new NotImplementedException(Issue);

    public void SetLogLevel(LogLevel logLevel) => throw new NotImplementedException(Issue);

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites) => throw new NotImplementedException(Issue);

    public void Dispose() => throw new NotImplementedException(Issue);

    public void HandleError(VpnErrorCode code, string message) => throw new NotImplementedException(Issue);

    public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string ip4, string ip6) => throw new NotImplementedException(Issue);

    public void HandleOnLogDelegate(string message) => throw new NotImplementedException(Issue);

    public void HandleOnSendToMessage(string id, string siteId, object message) => throw new NotImplementedException(Issue);

    public void HandleOnSendToError(string id, string siteId) => throw new NotImplementedException(Issue);

    public void HandlePauseResume(bool pause) => throw new NotImplementedException(Issue);

    public void HandleNetworkIdleStatus(uint idle) => throw new NotImplementedException(Issue);

    public void HandleHello() => throw new NotImplementedException(Issue);
}
