/*
 * Carries a certificate login: the offered certificates, the chosen one, the PIN and the flags
 * that drive the PIN prompt. SetCertificateThumbprint selects a certificate by id and marks the
 * PIN for clearing whenever the selection changes. SetCancelPin drops the PIN and flags the prompt
 * as cancelled. ServiceResponse submits without reading the configuration manager, replacing
 * LoginAction's default, which throws.
 */
using System.Collections.Generic;
using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CertificateLoginAction : AuthenticationLoginAction
    {
        public List<SecureCertificate> Certificates { get; set; }
        
        public SecureCertificate SelectedCertificate { get; set; }
        
        public bool UsePinCaching { get; set; }

        public SecureString Pin { get; set; }
        
        public bool ShowPinUi { get; set; }
        
        public bool CancelPinUi { get; set; }
        
        public bool CleanPin { get; set; }

        public bool Refresh { get; set; }
        
        /// <summary>
        /// Wrapper for the service response. Setting the certificate thumbprint.
        /// </summary>
        /// <param name="certificateThumbprint">The selected certificate</param>
        public void SetCertificateThumbprint(string certificateThumbprint)
        {
            // The old id is kept so a change can be detected; comparing ids also catches a switch
            // to or from no selection.
            string lastId = SelectedCertificate?.Id;
            // Becomes null when Certificates is null or no certificate has this id; with ids A and
            // B, thumbprint C gives null.
            SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
            
            // A→B or A→null sets CleanPin; A→A leaves it as it was, and nothing here resets it to
            // false.
            if (lastId != SelectedCertificate?.Id)
            {
                CleanPin = true;
            }
        }

        public void SetCancelPin()
        {
            Pin = null;
            CancelPinUi = true;
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            Submit();
        }
    }
}
