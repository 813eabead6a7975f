/*
 * Turns a password-warning consumable into a PasswordExpirationAction carrying the message and
 * expiry. Once the action is processed, it is removed from the requests with no further checks.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.UserAction
{

    public class PasswordWarningRemedyHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
    {
        public override Task ConsumeAsync(IConsumable blueprint, ConsumableProperties props)
        {
            if (blueprint is not PasswordWarningConsumable consumable)
            {
                return Task.CompletedTask;
            }
            var action = new PasswordExpirationAction(consumable.Message, consumable.Expires);
            RequestAction(action, props);
            return Task.CompletedTask;
        }

        public override Task ProcessAsync(IUserAction action)
        {
            if (action is PasswordExpirationAction passwordWarning)
            {
                // Any response to the warning dismisses it. Nothing is validated.
                Logic.RemoveRequest(passwordWarning);
            }
            return Task.CompletedTask;
        }
    }
}
