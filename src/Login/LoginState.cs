namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Where a login handler sends the login next.
/// </summary>
public enum LoginState
{
    /// <summary>Back to setup (the handler was disposed).</summary>
    Setup,
    /// <summary>Show the login again.</summary>
    Login,
    /// <summary>Logged in: connect.</summary>
    LoggingIn,
    /// <summary>The controller asks for a second factor to on-board.</summary>
    OnBoardingOtp,
    /// <summary>User input arrived: call ProcessAsync.</summary>
    NeedsProcessing
}
