/*
 * Turns a remedy display-message consumable into a DisplayMessageAction with the same identifier,
 * message and group, and requests it from the shared lifecycle logic; other consumables are
 * ignored. ProcessAsync removes the request once the user has handled it. Both methods finish
 * synchronously.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction;

public class DisplayMessageRemedyHandler : UserActionLifeCycleHandler
{
    public DisplayMessageRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }
    
    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is RemedyDisplayMessage remedyDisplayMessage)
        {
            var userAction = new DisplayMessageAction(
                remedyDisplayMessage.ActionIdentifier,
                remedyDisplayMessage.Message,
                remedyDisplayMessage.GroupId
            );
            RequestAction(userAction, props);
        }
        return Task.CompletedTask;
    }


    public override Task ProcessAsync(IUserAction action)
    {
        if (action is DisplayMessageAction)
        {
            // Only display-message actions are removed; anything else passed here stays pending.
            Logic.RemoveRequest(action);
        }
        return Task.CompletedTask;
    }
}
