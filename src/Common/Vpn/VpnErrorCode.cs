namespace Shared.Vpn;

/// <summary>
/// Error code the VPN driver reports; codes not named here pass through as their number.
/// </summary>
public enum VpnErrorCode
{
    Unknown = 0
}
