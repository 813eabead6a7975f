using Shared.Client.Logic.Components.Ui.ProviderActions;
using System.Security;
using System.Security.Cryptography;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Extensions;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Renews a provider's sign-in during a session (token renewal, enter-password remedies).
/// </summary>
public class ProviderHandler(IdentityProvider provider, bool isRemedy)
{
    public IdentityProvider Provider { get; } = provider;

    /// <summary>True when the handler serves a remedy rather than the login.</summary>
    protected bool IsRemedy { get; } = isRemedy;

    /// <summary>
    /// Starts a new sign-in; <paramref name="onUserInput"/> runs when it has finished. True when
    /// tokens are already there and nothing was started. Credentials and certificates sign in
    /// without anything outside the client, so here it is always true.
    /// </summary>
    public virtual bool RenewToken(Action onUserInput, Guid? liveAppInstance = null, bool switchUser = false,
        bool autoLogin = false)
    {
        return true;
    }

    /// <summary>Stops a sign-in under way.</summary>
    public virtual void CleanUp()
    {
    }

    /// <summary>
    /// The prompt of an enter-password remedy for this provider: a password, a certificate signing
    /// (with a PIN prompt when the smart card needs one that is neither cached nor typed on the
    /// reader; a refused cached PIN is dropped and reported as CryptographicCachedPinException), or
    /// an external sign-in.
    /// </summary>
    public virtual IUserAction CreateEnterPasswordAction(string actionIdentifier, string message,
        RemedyProperties remedyProperties, string groupId)
    {
        switch (Provider)
        {
            case CredentialProvider:
                return new EnterPasswordCredentialsAction(actionIdentifier, message, remedyProperties, groupId);
            case CertificateProvider certificate:
                SignedData Sign(SecureString pin)
                {
                    certificate.CreateSignedData(pin);
                    return certificate.SignedData;
                }

                bool pinPrompt;
                try
                {
                    var card = certificate.GetSmartCardProperties();
                    pinPrompt = card.PinRequired && !card.HardwarePin && certificate.SecureCertificate.FetchCertificatePin() == null;
                }
                catch (CryptographicException)
                {
                    pinPrompt = false; // signing reports the card's error
                }

                if (pinPrompt)
                {
                    return new EnterPasswordCertificatePinAction(actionIdentifier, message, remedyProperties, groupId,
                        pin => Sign(pin.ToSecureString()));
                }

                return new EnterPasswordCertificateAction(actionIdentifier, message, remedyProperties, groupId, () =>
                {
                    var cached = certificate.SecureCertificate?.FetchCertificatePin() != null;
                    try
                    {
                        return Sign(null);
                    }
                    catch (CryptographicException e) when (cached)
                    {
                        certificate.SecureCertificate.RemoveCertificatePin();
                        throw new CryptographicCachedPinException(e.Message, e);
                    }
                });
            case SamlProvider or OidcProvider:
                return new EnterPasswordExternalAction(actionIdentifier, message, remedyProperties, groupId, Provider.Name);
            default:
                throw new ProviderNotSupportedException($"No enter-password remedy for {Provider}");
        }
    }

    /// <summary>The sign-in renewal prompt for this provider.</summary>
    public virtual RenewUserAction CreateRenewAction()
    {
        return Provider switch
        {
            CredentialProvider => new RenewCredentialsAction(),
            CertificateProvider => new RenewCertificatePinAction(),
            SamlProvider => new RenewSamlTokenAction(),
            OidcProvider => new RenewOidcTokenAction(),
            _ => throw new ProviderNotSupportedException($"No renewal for {Provider}")
        };
    }
}
