using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// The control channel to one gateway. Requests are started here and their answers collected from
/// the returned handler.
/// </summary>
public interface IControlChannelClient : IDisposable
{
    Connection Connection { get; }

    /// <summary>
    /// Logs in to the gateway with the tokens of its site.
    /// </summary>
    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

    /// <summary>
    /// Sends newer tokens; a null token is not updated.
    /// </summary>
    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

    /// <summary>
    /// Tells the gateway which sites the driver cannot reach; no answer is awaited.
    /// </summary>
    void BeginSendUnreachableSites(IEnumerable<string> siteNames);
}
