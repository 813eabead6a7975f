using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Base of the prompt actions. The UI answers with <see cref="Submit"/> or <see cref="Cancel"/> and
/// calls <see cref="Activate"/>/<see cref="Deactivate"/> when it shows or hides the prompt.
/// </summary>
public abstract class UserAction : IUserAction
{
    protected UserAction(string id, string message, string source, string groupId, bool dismissable)
    {
        Id = id;
        Message = message;
        Source = source;
        Dismissable = dismissable;
        if (groupId != null)
        {
            GroupIds.Add(groupId);
        }
    }

    public event Action OnStateUpdated;
    public event Action OnCancel;
    public event Action OnUserInput;
    public event Action OnActivate;
    public event Action OnDeactivate;

    public abstract string Type { get; }

    public string Id { get; }

    public string Message { get; set; }

    public ActionState State { get; private set; }

    public List<string> GroupIds { get; } = new();

    public bool ShowFullscreen { get; set; }

    public string Source { get; set; }

    public bool Dismissable { get; set; }

    public bool Processing { get; set; }

    public bool Prioritized { get; init; }

    public bool ShowSuccessfulCheck { get; set; }

    public ErrorMessage ErrorMessage { get; set; }

    /// <summary>The user's answer: the state becomes UserInputReceived (raising OnStateUpdated), then OnUserInput.</summary>
    public void Submit()
    {
        SetState(ActionState.UserInputReceived);
        OnUserInput?.Invoke();
    }

    public void Cancel() => OnCancel?.Invoke();

    public void Activate() => OnActivate?.Invoke();

    public void Deactivate() => OnDeactivate?.Invoke();

    public virtual void RemoveErrorMessage() => ErrorMessage = null;

    /// <summary>Sets the state and raises OnStateUpdated (each time, so a second answer is seen too).</summary>
    internal void SetState(ActionState state)
    {
        State = state;
        OnStateUpdated?.Invoke();
    }

    /// <summary>Drops the input, cancel and activation handlers; OnStateUpdated stays.</summary>
    protected void ResetInputEvents()
    {
        OnUserInput = null;
        OnCancel = null;
        OnActivate = null;
        OnDeactivate = null;
    }
}
