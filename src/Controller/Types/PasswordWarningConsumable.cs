using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Tells the user that the password expires soon.
/// </summary>
public class PasswordWarningConsumable(string message, DateTime expires) : IConsumable
{
    public string Message { get; } = message;
    public DateTime Expires { get; } = expires;
}
