namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// The logic of one gateway, as its control channel is created for it.
/// </summary>
public interface IGatewayLogic
{
}
