using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Renews a provider's sign-in during a session (token renewal, enter-password remedies).
/// </summary>
public class ProviderHandler(IdentityProvider provider, bool isRemedy)
{
    protected const string ExternalSignInIssue =
        "Login: SAML and OIDC sign-in through the identity provider's link, with a sign-in stand-in";

    protected const string UserActionsIssue =
        "User actions: remedies, renewals and notices through UserActionLifeCycleLogic";

    public IdentityProvider Provider { get; } = provider;

    /// <summary>True when the handler serves a remedy rather than the login.</summary>
    protected bool IsRemedy { get; } = isRemedy;

    /// <summary>
    /// Starts a new sign-in; <paramref name="onUserInput"/> runs when it has finished. True when
    /// tokens are already there and nothing was started.
    /// </summary>
    public virtual bool RenewToken(Action onUserInput, Guid? liveAppInstance = null, bool switchUser = false,
        bool autoLogin = false)
    {
        throw new NotImplementedException(ExternalSignInIssue);
    }

    /// <summary>Stops a sign-in under way.</summary>
    public virtual void CleanUp()
    {
    }

    public virtual IUserAction CreateEnterPasswordAction(string actionIdentifier, string message,
        RemedyProperties remedyProperties, string groupId)
    {
        throw new NotImplementedException(UserActionsIssue);
    }

    public virtual RenewUserAction CreateRenewAction()
    {
        throw new NotImplementedException(UserActionsIssue);
    }
}
