namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The state of a control channel.
/// </summary>
public enum Connection
{
    Connecting,
    Connected,
    Disconnected,
}
