/*
 * A SAML token renewal prompt; it differs from the OIDC one only by Type.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class RenewSamlTokenAction : RenewUserAction
{
    public override string Type => "renewSamlToken";
}
