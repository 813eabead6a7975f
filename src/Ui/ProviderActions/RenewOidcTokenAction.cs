/*
 * An OIDC token renewal prompt, sharing the "token-renewal" id of all renewals.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class RenewOidcTokenAction : RenewUserAction
{
    public override string Type => "renewOidcToken";
}
