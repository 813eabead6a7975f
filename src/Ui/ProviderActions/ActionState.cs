namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Where a user action stands: shown and waiting, answered by the user, or finished (taken out of the action center).
/// </summary>
public enum ActionState
{
    Pending,
    UserInputReceived,
    Done
}
