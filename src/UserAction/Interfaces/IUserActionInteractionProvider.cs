/*
 * Declares how consumables become user interactions, one or many per call. Every call receives
 * both the ConsumableProperties and the IUserActionEndListener that is told when the interaction
 * ends.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>Starts user interactions whose end is reported to a listener.</summary>
public interface IUserActionInteractionProvider
{
    Task CreateUserInteractionAsync(IConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props);

    Task CreateMultipleUserInteractionsAsync(IEnumerable<IConsumable> userActionConsumables, IUserActionEndListener userActionListener, ConsumableProperties props);

    void TryRemoveExisting();

    void FinishUserActionListener();
}
