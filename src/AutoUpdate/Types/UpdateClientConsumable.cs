using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.AutoUpdate.Types;

/// <summary>
/// Tells the user-action logic about a change in the client update.
/// </summary>
public class UpdateClientConsumable(UpdateResult updateResult) : IConsumable
{
    public UpdateResult UpdateResult { get; } = updateResult;
}
