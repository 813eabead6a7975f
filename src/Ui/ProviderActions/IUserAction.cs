using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>A prompt shown to the user during a session (remedy, renewal, notice).</summary>
public interface IUserAction : IAction
{
    event Action OnStateUpdated;
    event Action OnCancel;

    string Id { get; }

    string Message { get; }

    ActionState State { get; }

    List<string> GroupIds { get; }

    bool ShowFullscreen { get; set; }

    /// <summary>The name shown as the prompt's origin.</summary>
    string Source { get; set; }

    bool Dismissable { get; set; }

    bool Processing { get; set; }

    bool Prioritized { get; }

    bool ShowSuccessfulCheck { get; set; }

    ErrorMessage ErrorMessage { get; set; }
}
