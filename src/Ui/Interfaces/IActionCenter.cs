using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Holds the actions a session waits on the UI for, and hands the UI links and state changes.
/// </summary>
public interface IActionCenter
{
    event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    event WeblinkActivatedDelegate OnSendWeblink;
    event SamlLinkDelegate OnSendSamlLink;
    event SendCurrentStateDelegate OnSendCurrentState;

    AppShortcutStore AppShortcutStore { get; }

    /// <summary>Adds the action to the pending ones (or shows it again if it is there) and tells the UI.</summary>
    void RequestNewInput(IAction action);

    /// <summary>Takes the action out of the pending ones and tells the UI; a user action is then Done.</summary>
    void RemoveRequest(IAction action);

    /// <summary>The pending user action with this id, or null.</summary>
    IUserAction GetUserActionFromId(string id);

    /// <summary>A copy of the pending actions, oldest first.</summary>
    List<IAction> GetPendingConsumerActions();

    void SendWeblink(string url);

    void SendSamlLink(string url, Guid? instance);

    void SendCurrentState();
}
