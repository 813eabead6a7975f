using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// One step of a login (implemented by LoginHandler&lt;T&gt;).
/// </summary>
public interface ILoginHandler : IDisposable
{
    /// <summary>Logs in without asking when possible; true when that ended the step.</summary>
    Task<(bool, LoginHandlerResult?)> AutoLoginAsync(bool allowAutoLogin);

    Task<LoginHandlerResult> StartAsync();

    Task<LoginHandlerResult> StartAsync(ErrorMessage? errorMessage, ErrorMessage? logoutErrorMessage = null);

    Task<LoginHandlerResult> ProcessAsync();
}
