/*
 * Shows one profile configuration update action and applies the latest consumed update in the
 * background when the action is processed. The newest update, the update being applied, and the
 * apply task are held in fields. ProcessAsync is requeued through EnqueueAction to poll the task.
 * When the task ends, the action is removed, requeued for a newer update, or given an error and
 * sent back for input.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.UserAction
{

    public class ProfileConfigurationUpdateHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
    {
        /// <summary>
        /// The newest consumed update. It is cleared only after it has been applied successfully.
        /// </summary>
        private ProfileConfigurationUpdateConsumable? _profileConfigurationUpdate;
        private Task? _applyConfigurationTask;
        /// <summary>
        /// A snapshot of the update the running task applies, compared with the newest one after
        /// success.
        /// </summary>
        private ProfileConfigurationUpdateConsumable? _appliedUpdate;

        public override Task ConsumeAsync(IConsumable consumable, ConsumableProperties props)
        {
            if (consumable is not ProfileConfigurationUpdateConsumable profileConfigurationUpdate)
            {
                return Task.CompletedTask;
            }

            // Only one action exists at a time. A later update replaces the pending one, and the
            // task uses whichever update is current when it starts. A withdrawn action is shown anew.
            if (_profileConfigurationUpdate == null || !Logic.GetActionWithLock(new ProfileConfigurationUpdateAction().Id, out _))
            {
                Log.Info($"Creating update profile configuration action");
                _profileConfigurationUpdate = profileConfigurationUpdate;
                var profileConfigurationUpdateAction = new ProfileConfigurationUpdateAction();
                RequestAction(profileConfigurationUpdateAction, props);
            }
            else
            {
                Log.Debug($"Updating existing update profile configuration action");
                _profileConfigurationUpdate = profileConfigurationUpdate;
            }

            return Task.CompletedTask;
        }

        public override Task ProcessAsync(IUserAction action)
        {
            // Nothing is done when there is no pending update, for example after a successful
            // apply has cleared it.
            if (action is not ProfileConfigurationUpdateAction profileConfigurationUpdateAction || _profileConfigurationUpdate is null) return Task.CompletedTask;

            if (_applyConfigurationTask is null)
            {
                _appliedUpdate = _profileConfigurationUpdate;
                _applyConfigurationTask = Task.Run(async () =>
                {
                    Log.Info("Trigger profile configuration update");
                    await _appliedUpdate.ApplyProfileConfigurationAsync();
                    // Clears an error left by an earlier failed attempt.
                    profileConfigurationUpdateAction.ErrorMessage = null!;
                });
            }

            // Checked right after the task starts, so a first pass normally falls through to the
            // requeue below and polls on later passes.
            if (_applyConfigurationTask.IsCompletedSuccessfully)
            {
                Log.Info("Profile configuration update successfully applied");
                _applyConfigurationTask = null;
                // An update consumed while this one was applied is applied on the next pass.
                if (_profileConfigurationUpdate != _appliedUpdate)
                {
                    Logic.EnqueueAction(profileConfigurationUpdateAction);
                    return Task.CompletedTask;
                }

                _profileConfigurationUpdate = null;
                Logic.RemoveRequest(profileConfigurationUpdateAction);
            }
            else if (_applyConfigurationTask.IsFaulted || _applyConfigurationTask.IsCanceled)
            {
                // A faulted task wraps its exception in an AggregateException, so the inner one
                // holds the real cause. A cancelled task has no Exception, which gives the
                // contact-admin message and "Unknown reason" in the log.
                var innerException = _applyConfigurationTask.Exception?.InnerException ?? _applyConfigurationTask.Exception;
                var invalidProfileConfigurationUpdateMessage = innerException is ErrorMessageException
                    ? $"{DisplayMessages.InvalidConfigurationUpdate}: {innerException.Message}"
                    : DisplayMessages.InvalidConfigurationUpdateContactAdmin;

                var error = $"Failed to apply profile configuration: {innerException?.Message ?? "Unknown reason"}";
                Log.Error(error);
                profileConfigurationUpdateAction.ErrorMessage = new(invalidProfileConfigurationUpdateMessage);
                // Cleared so that processing after the next user input starts a new task with the
                // update that is current then.
                _applyConfigurationTask = null;
                Logic.RequestNewInput(profileConfigurationUpdateAction);
            }
            else
            {
                // The task is still running, so the action is queued again to check it later.
                Logic.EnqueueAction(profileConfigurationUpdateAction);
            }

            return Task.CompletedTask;
        }
    }
}
