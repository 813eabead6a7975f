using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The driver reported the status of the sites (by site id) and the tunnel's addresses.
/// </summary>
public delegate void SiteStatusChangedDelegate(Dictionary<string, SiteStatus> sites, string ip4, string ip6);

/// <summary>
/// The driver reported an error.
/// </summary>
public delegate void ErrorDelegate(VpnErrorCode code, string message);

/// <summary>
/// The driver reported how long (in seconds) the network has been idle.
/// </summary>
public delegate void NetworkIdleStatusDelegate(uint idle);
