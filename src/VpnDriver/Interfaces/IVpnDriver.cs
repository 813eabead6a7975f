/*
 * Defines what the client needs from a VPN driver: connect, close and undeploy, site configuration
 * sync, log level and gateway disconnect notices, plus events for site status, errors and network
 * idle state.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public interface IVpnDriver : IDisposable, IVpnDriverControlChannelCommunication
{
    event SiteStatusChangedDelegate OnSiteStatusChanged;

    event ErrorDelegate OnError;

    event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    /// <summary>
    /// Vpn driver is out of sync with latest site config sent
    /// </summary>
    bool OutOfSync { get; }

    string DriverName { get; }

    void Connect();

    void Close();

    void UnDeploy();

    void SynchronizeSiteConfig(SiteConfig siteConfig);

    void SetLogLevel(LogLevel logLevel);

    void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites);

    /// <summary>
    /// The default body is empty, so implementers need not provide it.
    /// </summary>
    void LogExtraInfo()
    {
    }
}
