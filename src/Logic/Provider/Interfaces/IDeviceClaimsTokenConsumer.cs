using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Gives the current device-claims token and tells when a new one is issued.
/// </summary>
public interface IDeviceClaimsTokenConsumer
{
    event Action<DeviceClaimsToken> DeviceClaimsUpdated;

    DeviceClaimsToken DeviceClaimsToken { get; }
}
