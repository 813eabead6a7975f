/*
 * Turns update-state events into one update notice and starts the update when the user accepts it.
 * The first Complete state creates the notice and keeps the start delegate from that result. Later
 * states only change the same notice: Complete refreshes the link and clears the downloading flag,
 * Downloading sets the flag and Error clears it. Downloading or Error before any notice exists
 * falls to the default branch and is only logged. On the user's answer the stored delegate runs,
 * and a failure puts its error on the notice.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public class UpdateClientHandler : UserActionLifeCycleHandler
    {
        private StartUpdatingDelegate _startUpdating;
        private NewClientUpdateAction _updateClientAction;

        public UpdateClientHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            if (action is not UpdateClientConsumable updateClientConsumable)
            {
                return Task.CompletedTask;
            }

            var updateResult = updateClientConsumable.UpdateResult;

            switch (updateResult.State)
            {
                case UpdateClientState.Complete:
                    if (_updateClientAction == null)
                    {
                        Log.Debug("Update state 'complete' - create update action");
                        _startUpdating = updateResult.StartUpdateAction;
                        _updateClientAction = new NewClientUpdateAction
                        {
                            IsInformed = true, UpdateLink = updateResult.UpdateLink,
                            IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware
                        };
                        RequestAction(_updateClientAction, props);
                    }
                    else
                    {
                        Log.Debug("Update state 'complete'");
                        // An empty link in a later result keeps the link already shown instead of
                        // blanking it.
                        if (!string.IsNullOrEmpty(updateResult.UpdateLink))
                        {
                            _updateClientAction.UpdateLink = updateResult.UpdateLink;
                        }

                        _updateClientAction.IsDownloading = false;
                        Logic.RequestNewInput(_updateClientAction);
                    }

                    break;
                case UpdateClientState.Downloading when _updateClientAction != null:
                    Log.Debug("Update state 'downloading' - create update action");
                    _updateClientAction.IsDownloading = true;
                    Logic.RequestNewInput(_updateClientAction);

                    break;
                case UpdateClientState.Error when _updateClientAction != null:
                    Log.Debug("Update state 'error'");
                    _updateClientAction.IsDownloading = false;
                    Logic.RequestNewInput(_updateClientAction);

                    break;
                default:
                    Log.Debug("Unhandled update state: '" + Enum.GetName(typeof(UpdateClientState), updateResult.State) + "'");
                    break;
            }

            return Task.CompletedTask;
        }

        public override Task ProcessAsync(IUserAction action)
        {
            if (action is not NewClientUpdateAction)
            {
                return Task.CompletedTask;
            }

            // The notice leaves its informed state and is shown again before the delegate runs, so
            // the user sees the update start.
            _updateClientAction.IsInformed = false;
            _updateClientAction.IsDownloading = false;
            Logic.RequestNewInput(_updateClientAction);

            Log.Info("Trigger version update");

            // _startUpdating comes from the first Complete result, and later Complete results do
            // not replace it. On failure the notice returns to informed with the error shown.
            if (!_startUpdating(out var errorMessage))
            {
                Log.Warn("Failed to start update package");
                _updateClientAction.ErrorMessage = errorMessage;
                _updateClientAction.IsInformed = true;
                _updateClientAction.IsDownloading = false;
                Logic.RequestNewInput(_updateClientAction);
            }

            return Task.CompletedTask;
        }
    }
}
