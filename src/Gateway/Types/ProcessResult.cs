namespace Shared.Client.Logic.Components.Gateway.Types;

/// <summary>
/// The outcome of one processing pass of a gateway.
/// </summary>
public enum ProcessResult
{
    Success,
    Failed,
    /// <summary>A request is still waiting for its answer.</summary>
    Continue,
    /// <summary>Nothing was sent (no token to send, or an expired one handed off for renewal).</summary>
    Aborted,
}
