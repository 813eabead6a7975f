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

/// <summary>
/// A gateway's message relayed by the driver (its send-to): the message id, the site id and the message.
/// </summary>
public delegate void SendToMessageDelegate(string id, string siteId, System.Text.Json.JsonElement message);

/// <summary>
/// The driver could not deliver the message with this id to the site's gateway.
/// </summary>
public delegate void SendToErrorDelegate(string id, string siteId);

/// <summary>
/// The control channels of the site (of every site when null) are gone: the link dropped or the site became unreachable.
/// </summary>
public delegate void ChannelsLostDelegate(string siteId);
