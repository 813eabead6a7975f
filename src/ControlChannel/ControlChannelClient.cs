using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Speaks to a gateway through the VPN driver's send-to messages, matching answers by id.
/// </summary>
public class ControlChannelClient : IControlChannelClient, IControlChannelRequestHandler
{
    private const string Issue = "VPN driver link, control channel and gateways, with a driver-and-gateway stand-in";

    public Connection Connection => throw new NotImplementedException(Issue);

    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken) =>
        throw new NotImplementedException(Issue);

    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken) =>
        throw new NotImplementedException(Issue);

    public void BeginSendUnreachableSites(IEnumerable<string> siteNames) => throw new NotImplementedException(Issue);

    public bool ResultCollected() => throw new NotImplementedException(Issue);

    public bool GetResult() => throw new NotImplementedException(Issue);

    public void Dispose() => throw new NotImplementedException(Issue);
}
