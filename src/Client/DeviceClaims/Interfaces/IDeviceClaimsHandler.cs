namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Keeps the device claims sent to the gateways.
/// </summary>
public interface IDeviceClaimsHandler
{
    /// <summary>
    /// Adds the reason the user gave as the claim named by the suffix.
    /// </summary>
    void AddReasonClaim(string claimSuffix, string reason);
}
