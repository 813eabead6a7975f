/*
 * Keeps a session's pending actions in insertion order without duplicates, notifies subscribers
 * after each add or effective removal, and forwards weblinks, SAML links and state requests
 * straight to the matching event's subscribers.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A session's pending actions. The list is guarded by a private lock; events are raised outside it,
/// so handlers may call back in (callers also lock on the instance itself).
/// </summary>
public class ActionCenter : IActionCenter
{
    private readonly object _lock = new();
    private readonly List<IAction> _pending = new();

    public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    public event WeblinkActivatedDelegate OnSendWeblink;
    public event SamlLinkDelegate OnSendSamlLink;
    public event SendCurrentStateDelegate OnSendCurrentState;

    public AppShortcutStore AppShortcutStore { get; } = new();

    public void RequestNewInput(IAction action)
    {
        lock (_lock)
        {
            // An action already pending is not added again, but the update event still fires so
            // the UI can show it again.
            if (!_pending.Contains(action))
            {
                _pending.Add(action);
            }
        }

        OnPendingConsumerActionsUpdated?.Invoke();
    }

    public void RemoveRequest(IAction action)
    {
        lock (_lock)
        {
            // Removing an action that is not pending returns early: no event fires and a user
            // action's state stays unchanged.
            if (!_pending.Remove(action))
            {
                return;
            }
        }

        OnPendingConsumerActionsUpdated?.Invoke();
        (action as ProviderActions.UserAction)?.SetState(ActionState.Done);
    }

    public IUserAction GetUserActionFromId(string id)
    {
        lock (_lock)
        {
            // A null id finds nothing, even if an action's Id is null.
            return id == null ? null : _pending.OfType<IUserAction>().FirstOrDefault(action => action.Id == id);
        }
    }

    public List<IAction> GetPendingConsumerActions()
    {
        lock (_lock)
        {
            // A snapshot, so callers iterate without holding the lock.
            return new List<IAction>(_pending);
        }
    }

    public void SendWeblink(string url) => OnSendWeblink?.Invoke(url);

    public void SendSamlLink(string url, Guid? instance) => OnSendSamlLink?.Invoke(url, instance);

    public void SendCurrentState() => OnSendCurrentState?.Invoke();
}
