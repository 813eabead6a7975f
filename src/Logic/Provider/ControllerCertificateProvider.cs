using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// A session's controller certificates: the CA (and next CA) the controller is trusted through,
/// and the VPN certificate. It keeps the CA across CleanLoginTokens, so a login after a logout
/// reuses it instead of fetching an unverified one.
/// </summary>
public class ControllerCertificateProvider : ICertificateProvider
{
    private X509Certificate2 _vpnCertificate;

    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    public string CaCertificate { get; set; }

    public string NextCaCertificate { get; set; }

    /// <summary>Setting a certificate satisfies a forced VPN certificate update.</summary>
    public X509Certificate2 VpnCertificate
    {
        get => _vpnCertificate;
        set
        {
            _vpnCertificate = value;
            if (value != null && CertificationForceUpdate == CertificationForceUpdate.VpnCert)
            {
                CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            }
        }
    }

    /// <summary>Drops the VPN certificate (issued for the logged-in user); the CA certificates stay.</summary>
    public void CleanLoginTokens()
    {
        _vpnCertificate = null;
    }

    public string RetrieveCaCertificate(ControllerUrl controllerUrl, IControllerApi controllerApi, ISecureStorage secureStorage,
        bool requireCaCertificateInSystemStorage)
    {
        return CaCertificate != null ? null : controllerApi.FetchCaCertificate(controllerUrl);
    }
}
