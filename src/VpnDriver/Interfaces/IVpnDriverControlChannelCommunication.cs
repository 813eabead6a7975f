using System.Text.Json;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The part of the VPN driver link that carries the gateways' control channels (send-to messages).
/// </summary>
public interface IVpnDriverControlChannelCommunication
{
    event SendToMessageDelegate OnSendToMessage;

    event SendToErrorDelegate OnSendToError;

    event ChannelsLostDelegate OnChannelsLost;

    /// <summary>
    /// True while the link to the driver is up.
    /// </summary>
    bool IsLinked { get; }

    /// <summary>
    /// True while the driver is linked, has said hello, is not paused and reports the site reachable.
    /// </summary>
    bool CanReach(string siteId);

    /// <summary>
    /// Hands a control-channel message to the driver for the site's gateway (send-to).
    /// </summary>
    /// <exception cref="IOException">the driver is not linked or did not take the message</exception>
    void SendTo(string id, string siteId, JsonDocument message);
}
