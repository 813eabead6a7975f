/*
 * Base for login handlers that exchange one reusable action object with the UI through an
 * IActionCenter and report the next login state through a TaskCompletionSource. StartAsync
 * subscribes to the action's input and cancel events and requests input. User input completes the
 * task with NeedsProcessing, after which the caller runs ProcessAsync, which renews the task
 * source and runs the subclass's HandleInputAsync. Subclasses end a flow with Finish, which
 * unsubscribes, cleans up, withdraws the request and completes the task; AutoLoginAsync runs
 * HandleInputAsync once without user input.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler;

public abstract class LoginHandler<T> : ILoginHandler where T : class, ILoginAction, new()
{
    protected readonly IActionCenter ActionCenter;
    /// <summary>
    /// Created once and reused for every request, so values such as Username persist between rounds
    /// until a subclass clears them.
    /// </summary>
    private readonly T _consumerLoginAction;
    /// <summary>
    /// Renewed by ProcessAsync for each round; TrySetResult means only the first result of a round
    /// counts.
    /// </summary>
    private TaskCompletionSource<LoginHandlerResult> _taskSource;
    /// <summary>
    /// While true, RequestNewInput drops requests not marked as authenticating.
    /// </summary>
    protected bool AutoLoginOngoing;

    protected LoginHandler(IActionCenter actionCenter)
    {
        ActionCenter = actionCenter;
        _consumerLoginAction = new T();
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
    }

    public async Task<(bool, LoginHandlerResult?)> AutoLoginAsync(bool allowAutoLogin)
    {
        LoginHandlerResult? loginResult = null;
        if (!CanAutoLogin(allowAutoLogin))
        {
            Log.Debug("Autologin not possible");
            return (false, loginResult);
        }

        AutoLoginOngoing = true;
        DefaultActionData(_consumerLoginAction);
        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);

        // Registering for new data may change the state of the handler due to auto-start so must be before task handling
        RequestNewInput(_consumerLoginAction, true);
        try
        {
            await HandleInputAsync(_consumerLoginAction);
        }
        finally
        {
            // Also after an error rethrown to the caller, whose next input is no auto-login.
            AutoLoginOngoing = false;
        }

        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);

        // If HandleInputAsync neither finished nor required processing, auto-login fails with a
        // Login result carrying the action's error.
        if (!_taskSource.Task.IsCompleted)
        {
            Log.Debug("Task could not complete on autologin");
            loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
            return (false, loginResult);
        }

        try
        {
            loginResult = await _taskSource.Task;
            Log.Debug($"Task completed on autologin with next state '{loginResult}'");
            // Success means any state but NeedsProcessing: LoggingIn gives (true, result),
            // NeedsProcessing gives (false, result).
            return (loginResult.LoginState != LoginState.NeedsProcessing, loginResult);
        }
        catch (TaskCanceledException)
        {
            // Ignored: Request cancelled due to previous input request
        }

        return (false, loginResult);
    }

    public Task<LoginHandlerResult> StartAsync()
    {
        DefaultActionData(_consumerLoginAction);
        _consumerLoginAction.OnUserInput += HandleInputLoginLoginAction;
        _consumerLoginAction.OnCancel += HandleCancelLoginLoginAction;
        RequestNewInput(_consumerLoginAction);

        _consumerLoginAction.LogoutErrorMessage = null;

        return _taskSource.Task;
    }

    public Task<LoginHandlerResult> StartAsync(ErrorMessage? errorMessage, ErrorMessage? logoutErrorMessage = null)
    {
        Log.Info($"User input required for '{GetType().Name}'.");
        _consumerLoginAction.ErrorMessage = errorMessage;
        _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;

        return StartAsync();
    }

    public async Task<LoginHandlerResult> ProcessAsync()
    {
        RemoveErrorMessagesInternal(_consumerLoginAction);
        // A fresh source, so this round does not return the result the caller has already awaited.
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();

        await HandleInputAsync(_consumerLoginAction);

        // HandleInputAsync may only request input and return; the task then waits for a later
        // Finish or RequireProcessing.
        return await _taskSource.Task;
    }

    protected abstract bool CanAutoLogin(bool allowAutoLogin);

    protected abstract Task HandleInputAsync(T action);

    private void HandleInputLoginLoginAction()
    {
        // GoToLogin ends this handler with the Login state instead of processing input.
        if (_consumerLoginAction.GoToLogin)
        {
            Finish(LoginState.Login);
            return;
        }

        Log.Debug($"Process new action data");

        RequestNewInput(_consumerLoginAction, true);
        RequireProcessing();
    }

    protected void RequireProcessing()
    {
        // Ignored if this round's task already has a result.
        _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
    }

    private void HandleCancelLoginLoginAction()
    {
        Log.Debug($"Process cancel for action");

        RequestNewInput(_consumerLoginAction, true);
        HandleCancel(_consumerLoginAction);
    }

    protected abstract void HandleCancel(T action);
    protected abstract void DefaultActionData(T action);
    protected abstract void RemoveErrorMessages(T action);

    public virtual void Dispose()
    {
        // Completes a pending task with Setup and detaches from the action.
        Finish(LoginState.Setup);
    }

    protected void Finish(LoginState state)
    {
        Finish(new LoginHandlerResult(state));
    }

    protected void Finish(LoginHandlerResult result)
    {
        Log.Debug($"Finish handler with new state '{result.LoginState}'");

        // After this, input and cancel events from the action no longer reach this handler.
        _consumerLoginAction.OnUserInput -= HandleInputLoginLoginAction;
        _consumerLoginAction.OnCancel -= HandleCancelLoginLoginAction;

        CleanUp(_consumerLoginAction);
        ActionCenter.RemoveRequest(_consumerLoginAction);

        // An earlier result stays in place, so repeated Finish calls in one round do not throw.
        _taskSource.TrySetResult(result);
    }

    protected virtual void CleanUp(T action)
    {
    }

    protected void RequestNewInput(T action, bool authenticating = false)
    {
        // For example, during auto-login RequestNewInput(action) is ignored, while
        // RequestNewInput(action, true) sets Authenticating and reaches the action center.
        if (AutoLoginOngoing && !authenticating)
        {
            Log.Debug($"No action data requested because autostart is ongoing");
            return;
        }

        Log.Debug($"Request new data for action '{action.PrintClassName()}'");
        action.Authenticating = authenticating;
        ActionCenter.RequestNewInput(action);
    }

    private void RemoveErrorMessagesInternal(T action)
    {
        // The common error is cleared before the subclass clears its own fields.
        action.ErrorMessage = null;
        RemoveErrorMessages(action);
    }
}

public class LoginHandlerResult
{
    /// <param name="loginState">desired change of state for login views</param>
    /// <param name="errorMessage">should only be set when LoginState is 'Login'</param>
    public LoginHandlerResult(LoginState loginState, ErrorMessage? errorMessage = null)
    {
        LoginState = loginState;
        ErrorMessage = errorMessage;
    }

    public LoginState LoginState { get; }
    public ErrorMessage? ErrorMessage { get; }
}
