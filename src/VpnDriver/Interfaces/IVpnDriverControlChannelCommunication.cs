namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The part of the VPN driver link that carries the gateways' control channels (send-to messages).
/// </summary>
public interface IVpnDriverControlChannelCommunication
{
}
