namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// One request sent on a control channel.
/// </summary>
public interface IControlChannelRequestHandler
{
    /// <summary>
    /// True once the gateway has answered.
    /// </summary>
    bool ResultCollected();

    /// <summary>
    /// True when the gateway accepted the request; a refusal with a reason throws the matching exception.
    /// </summary>
    bool GetResult();
}
