using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Asks the user to renew the tokens; <see cref="Done"/> runs when the renewal succeeded.
/// </summary>
public class TokenRenewalConsumable(Action done) : IConsumable
{
    public Action Done { get; } = done;
}
