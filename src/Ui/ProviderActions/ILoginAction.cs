using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>The action a login handler shows and reads back.</summary>
public interface ILoginAction : IAction
{
    event Action OnUserInput;
    event Action OnCancel;

    ErrorMessage ErrorMessage { get; set; }

    ErrorMessage LogoutErrorMessage { get; set; }

    bool GoToLogin { get; }

    bool Authenticating { get; set; }
}
