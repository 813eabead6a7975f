using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// A second factor the controller asks for while the claims token is renewed, with what to do
/// on each outcome.
/// </summary>
public class RenewalMfaConsumable(
    string message,
    Action<PostAuthenticationResponse> done,
    Action needNewCredentials,
    Action logoutOnInitializeFailed,
    Action triggerCollectiveFailover) : IConsumable
{
    public string Message { get; } = message;
    public Action<PostAuthenticationResponse> Done { get; } = done;
    public Action NeedNewCredentials { get; } = needNewCredentials;
    public Action LogoutOnInitializeFailed { get; } = logoutOnInitializeFailed;
    public Action TriggerCollectiveFailover { get; } = triggerCollectiveFailover;
}
