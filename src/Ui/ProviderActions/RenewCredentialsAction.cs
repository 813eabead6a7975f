using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class RenewCredentialsAction : RenewUserAction
{
    public override string Type => "renewCredentials";

    /// <summary>The new password, filled by the UI.</summary>
    public SecureBytes Password { get; set; }
}
