using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Signs in through a SAML identity provider's page: the link is the provider's RedirectUrl with
/// <c>RelayState</c> and <c>callback</c> (the loopback URL); the browser comes back with
/// <c>SAMLResponse</c>, kept as <see cref="SamlProvider.Token"/> (none on a refused sign-in).
/// </summary>
public class SamlHandler(SamlProvider provider, bool isRemedy, IActionCenter actionCenter)
    : ExternalSignInHandler(provider, isRemedy, actionCenter)
{
    private Guid? _liveAppInstance;

    /// <summary>
    /// True with a token already there (never for a remedy, which asks the identity provider
    /// again); otherwise the link goes to the UI and <paramref name="onUserInput"/> runs when the
    /// browser brings the answer back.
    /// </summary>
    /// <exception cref="ErrorMessageException">no sign-in URL is known</exception>
    public override bool RenewToken(Action onUserInput, Guid? liveAppInstance = null, bool switchUser = false,
        bool autoLogin = false)
    {
        if (!IsRemedy && !string.IsNullOrEmpty(provider.Token))
        {
            return true;
        }

        if (string.IsNullOrEmpty(provider.RedirectUrl))
        {
            throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }

        Listen("RelayState", query =>
        {
            provider.Token = query["SAMLResponse"];
            if (provider.Token == null)
            {
                Log.Warn($"The SAML sign-in of {provider} returned no token ({query["error"]}).");
            }

            return Task.CompletedTask;
        }, onUserInput);
        _liveAppInstance = liveAppInstance;
        SendLink(provider.RedirectUrl);
        return false;
    }

    /// <summary>Sends the link of the sign-in still waiting again (with the provider's current URL).</summary>
    public void Retry(SamlProvider current, Guid? liveAppInstance)
    {
        if (CallbackUrl == null)
        {
            throw new ErrorMessageException(DisplayMessages.LoginFailed);
        }

        _liveAppInstance = liveAppInstance ?? _liveAppInstance;
        SendLink(current.RedirectUrl);
    }

    private void SendLink(string redirectUrl) => ActionCenter.SendSamlLink(
        WithQuery(redirectUrl, ("RelayState", State), ("callback", CallbackUrl)), _liveAppInstance);
}
