using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// The UI side of the action center: reads the pending actions to answer them.
/// </summary>
public interface IActionCenterConsumer
{
    List<IAction> GetPendingConsumerActions();

    IUserAction GetUserActionFromId(string id);
}
