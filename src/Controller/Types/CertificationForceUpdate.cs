namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Which certificate the controller logic must fetch again.
/// </summary>
public enum CertificationForceUpdate
{
    NoUpdate,
    /// <summary>Trust the controller's next CA certificate.</summary>
    NextCaCert,
    /// <summary>Fetch a new VPN certificate.</summary>
    VpnCert
}
