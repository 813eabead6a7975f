using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class LoginActionExtensions
{
    /// <summary>
    /// Marks an auto-login on actions that know of one (<see cref="IAuthenticationsAction"/>); others are left as they are.
    /// </summary>
    public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool autoLoginOngoing)
    {
        if (action is IAuthenticationsAction authenticationsAction)
        {
            authenticationsAction.AutoLoginOngoing = autoLoginOngoing;
        }
    }
}
