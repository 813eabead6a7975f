/*
 * Shows a notice for a shortcut the client cannot handle. The notice is removed when the user
 * answers it or when it is deactivated.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction
{
    public class UnsupportedShortcutHandler : UserActionLifeCycleHandler
    {
        public UnsupportedShortcutHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            if (action is not UnsupportedShortcutConsumable consumable)
            {
                return Task.CompletedTask;
            }

            var userAction = new UnsupportedShortcutAction(consumable.Source);
            // The deactivation event is subscribed so that a notice closed elsewhere is also
            // removed from the action center.
            userAction.OnDeactivate += () => { Logic.RemoveRequest(userAction); };

            RequestAction(userAction, props);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Any answer simply removes the notice, and no completion callback is run.
        /// </summary>
        public override Task ProcessAsync(IUserAction action)
        {
            if (action is UnsupportedShortcutAction)
            {
                Logic.RemoveRequest(action);
            }

            return Task.CompletedTask;
        }
    }
}
