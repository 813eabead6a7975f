using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The controller's CA certificate and the VPN certificate of a session.
/// </summary>
public interface ICertificateProvider
{
    CertificationForceUpdate CertificationForceUpdate { get; set; }

    /// <summary>PEM text of the controller's CA certificate.</summary>
    string CaCertificate { get; set; }

    /// <summary>PEM of the controller's next CA certificate, learned over a trusted connection; null when none.</summary>
    string NextCaCertificate { get; set; }

    X509Certificate2 VpnCertificate { get; set; }

    void CleanLoginTokens();

    /// <summary>
    /// Returns the controller's CA certificate (PEM) when it was freshly fetched, or null when the
    /// stored one (CaCertificate) is used. A fresh one is not stored: once its fingerprint is
    /// verified, the caller of InitializeController sets CaCertificate to it.
    /// </summary>
    string RetrieveCaCertificate(ControllerUrl controllerUrl, IControllerApi controllerApi, ISecureStorage secureStorage,
        bool requireCaCertificateInSystemStorage);
}
