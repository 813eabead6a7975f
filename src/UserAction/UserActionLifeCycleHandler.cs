/*
 * Base for the prompt handlers. Every handler receives each event and each answer and picks out
 * its own by type, so the default ConsumeAsync and ProcessAsync do nothing. RequestAction shows a
 * new action, or, when one with the same id is already pending, only merges the new display
 * properties and group ids into it. It also wires state changes so that an answer is queued for
 * processing, and a finished or cancelled action ends the waiting caller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public abstract class UserActionLifeCycleHandler
    {
        protected readonly UserActionLifeCycleLogic Logic;

        protected UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
        {
            Logic = logic;
        }

        public virtual Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            return Task.CompletedTask;
        }

        public virtual Task ProcessAsync(IUserAction action)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The action is shown again only if props or group ids were given, and an empty display
        /// name keeps the current source. A fullscreen request shows the action once in fullscreen,
        /// then shows it again with the flag cleared.
        /// </summary>
        private void UpdateConsumableProps(IUserAction action, ConsumableProperties props, List<string> groupIds)
        {
            var updated = false;

            if (props != null)
            {
                action.ShowFullscreen = props.ShowFullscreen;
                action.Source = string.IsNullOrEmpty(props.DisplayName) ? action.Source : props.DisplayName;
                action.Dismissable = props.Dismissible;
                updated = true;
            }

            if (groupIds != null)
            {
                foreach (var id in groupIds)
                {
                    if (!action.GroupIds.Contains(id))
                    {
                        action.GroupIds.Add(id);
                    }
                }

                updated = true;
            }

            if (!updated)
            {
                return;
            }

            // The action's current Processing flag is passed back, so this refresh does not change
            // it.
            Logic.RequestNewInput(action, action.Processing);

            if (props is not { ShowFullscreen: true })
            {
                return;
            }

            action.ShowFullscreen = false;
            Logic.RequestNewInput(action, action.Processing);
        }

        protected void RequestAction(IUserAction action, ConsumableProperties props)
        {
            // For an existing action, the new action's handlers are not attached; the existing one
            // keeps the handlers from its first request.
            if (Logic.GetActionWithLock(action.Id, out var existingUserAction))
            {
                UpdateConsumableProps(existingUserAction, props, action.GroupIds);
                return;
            }

            UpdateConsumableProps(action, props, null);

            action.OnStateUpdated += () =>
            {
                switch (action.State)
                {
                    case ActionState.UserInputReceived:
                        action.Processing = true;
                        Logic.EnqueueAction(action);
                        break;
                    case ActionState.Done:
                        Logic.FinishUserActionListener();
                        break;
                }
            };

            action.OnCancel += () => { RemoveCancelledAction(action); };

            InitiateAction(action);
        }

        protected virtual void InitiateAction(IUserAction action)
        {
            Logic.RequestNewInput(action);
        }

        protected void RemoveCancelledAction(IUserAction action)
        {
            // Splits the type name into words for the log; for example, UnsupportedShortcutAction
            // becomes "Unsupported Shortcut Action".
            var actionName = Regex.Replace(action.GetType().Name, "([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", "$1 ");
            Log.Info($"{actionName} with message '{action.Message}' has been cancelled by the user.");
            Logic.RemoveRequest(action);
            Logic.FinishUserActionListener();
        }

        /// <summary>
        /// The success check stays visible for two seconds. After that the action is removed and
        /// the caller is told the interaction ended.
        /// </summary>
        protected void ShowSuccessfulFeedback(IUserAction action)
        {
            action.ShowSuccessfulCheck = true;

            Logic.RequestNewInput(action);
            // ReSharper disable MethodSupportsCancellation
            Task.Delay(2000).ContinueWith(_ =>
            {
                Logic.RemoveRequest(action);
                Logic.FinishUserActionListener();
            }, TaskScheduler.Default);
            // ReSharper restore MethodSupportsCancellation
        }
    }
}
