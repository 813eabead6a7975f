namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>Warns that the password expires soon; any answer acknowledges it.</summary>
public class PasswordExpirationAction(string message, DateTime expires)
    : UserAction("password-expiration", message, null, null, false)
{
    public override string Type => "passwordExpiration";

    public DateTime Expires { get; } = expires;
}
