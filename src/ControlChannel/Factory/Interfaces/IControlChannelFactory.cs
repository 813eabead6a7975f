using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;

/// <summary>
/// Creates the control channel of one gateway.
/// </summary>
public interface IControlChannelFactory
{
    /// <summary>
    /// Opens a new control channel for the gateway logic; an IOException when that fails.
    /// </summary>
    IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);

    /// <summary>
    /// Releases what the factory holds for its last client.
    /// </summary>
    void CleanUp();
}
