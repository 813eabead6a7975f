namespace Shared.Client.App.Connection;

/// <summary>
/// Where a session is on its way from idle to connected.
/// </summary>
public enum ConnectionStatus
{
    Idle,
    LoggingIn,
    Connecting,
    Connected,
}
