using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Creates the control channel of one gateway, carried through the VPN driver.
/// </summary>
public class ControlChannelFactory : IControlChannelFactory
{
    private const string Issue = "VPN driver link, control channel and gateways, with a driver-and-gateway stand-in";

    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic) => throw new NotImplementedException(Issue);

    public void CleanUp() => throw new NotImplementedException(Issue);
}
