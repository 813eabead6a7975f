using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Creates the control channel of one site's gateway, carried through the VPN driver; remedies the
/// gateway sends go to the remedy consumer.
/// </summary>
public class ControlChannelFactory : IControlChannelFactory
{
    private readonly IVpnDriverControlChannelCommunication _driver;
    private readonly string _siteId;
    private readonly IRemedyConsumer _remedyConsumer;
    private ControlChannelClient _client;

    public ControlChannelFactory(IVpnDriverControlChannelCommunication driver, string siteId, IRemedyConsumer remedyConsumer)
    {
        _driver = driver;
        _siteId = siteId;
        _remedyConsumer = remedyConsumer;
    }

    /// <exception cref="IOException">the VPN driver is not linked</exception>
    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        return _client = new ControlChannelClient(_driver, _siteId, _remedyConsumer);
    }

    /// <summary>
    /// Closes the last client created, so it takes no more messages from the driver.
    /// </summary>
    public void CleanUp()
    {
        _client?.Dispose();
        _client = null;
    }
}
