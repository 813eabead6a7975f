namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Warning that the user's password expires soon, sent with a claims token.
/// </summary>
public class PasswordWarningContract
{
    public string Message { get; set; }
    public DateTime Expires { get; set; }
}
