/*
 * Shows each collective's message of the day at most once. A message is skipped if it equals the
 * last one this instance handled, or if the settings mark it confirmed for that collective. A
 * newer message replaces any pending action with the same Id, and ProcessAsync removes the request
 * once the user has dealt with it.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Handles MOTD display and tracks MOTDs by collective per session
/// </summary>
public class MOTDHandler : UserActionLifeCycleHandler
{
    private readonly ISettingsManager _settingsManager;
    private string _lastMessage;

    public MOTDHandler(UserActionLifeCycleLogic logic, ISettingsManager settingsManager) : base(logic)
    {
        _settingsManager = settingsManager;
    }

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not MotdConsumable motdConsumable)
        {
            return Task.CompletedTask;
        }

        if (motdConsumable.Message == _lastMessage || _settingsManager.IsConfirmedMessageOfTheDay(motdConsumable.Collective, motdConsumable.Message))
        {
            Log.Info("Motd already shown. Ignoring.");
            return Task.CompletedTask;
        }

        var userAction = new MessageOfTheDayAction(motdConsumable.Collective, motdConsumable.Message) 
            { ShowFullscreen = motdConsumable.ShowFullscreen };

        if (Logic.GetActionWithLock(userAction.Id, out var existingAction))
        {
            Logic.RemoveRequest(existingAction);
        }

        // The message is recorded and the old action removed even when the message is empty, so an
        // empty message clears the shown one without requesting a new one.
        _lastMessage = motdConsumable.Message;
        if (!string.IsNullOrEmpty(motdConsumable.Message))
        {
            RequestAction(userAction, props);
        }

        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction action)
    {
        if (action is MessageOfTheDayAction motdAction)
        {
            Logic.RemoveRequest(motdAction);
        }

        return Task.CompletedTask;
    }
}
