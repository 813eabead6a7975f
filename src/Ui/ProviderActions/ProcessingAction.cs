using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Base of the login actions: the UI fills one, then calls <see cref="Submit"/> or <see cref="Cancel"/>.
/// </summary>
public abstract class ProcessingAction
{
    public event Action OnUserInput;
    public event Action OnCancel;

    /// <summary>True while the answer is being worked on.</summary>
    public bool Processing { get; set; }

    public ErrorMessage ErrorMessage { get; set; }

    /// <summary>Why the previous session ended, shown with the login.</summary>
    public ErrorMessage LogoutErrorMessage { get; set; }

    public void Submit() => OnUserInput?.Invoke();

    public void SubmitWithProcessing()
    {
        Processing = true;
        Submit();
    }

    public void Cancel() => OnCancel?.Invoke();

    public virtual void RemoveErrorMessage() => ErrorMessage = null;
}
