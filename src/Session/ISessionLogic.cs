using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session of one profile: its login, controller and gateways. SessionCollection creates it
/// through its factory, calls <see cref="Start"/> once it is current, and <see cref="LogoutAsync"/>
/// when it is replaced or its profile removed.
/// </summary>
public interface ISessionLogic
{
    /// <summary>Raised after <see cref="ConnectionStatus"/> changed.</summary>
    event Action OnConnectionStatusChanged;

    /// <summary>Raised when the profile's controller cannot be used any more (fail-over to the next profile of its group).</summary>
    event Action OnCollectiveFailoverTriggered;

    Profile Profile { get; }

    /// <summary>Never null; created with the session.</summary>
    IActionCenter ActionCenter { get; }

    /// <summary>Null until the session has signed in, and after logout.</summary>
    UserActionLifeCycleLogic UserActionLifeCycleLogic { get; }

    ControllerDefinedClientSettings ClientSettings { get; }

    string HelpUrl { get; }

    /// <summary>Never null.</summary>
    SessionDetailsHandler SessionDetailsHandler { get; }

    ConnectionStatus ConnectionStatus { get; }

    bool IsSuspended { get; }

    /// <summary>Starts the login in the background and returns at once; does nothing unless Idle.</summary>
    void Start();

    /// <summary>Ends the connection and the login and returns to Idle; <paramref name="clearCredentials"/> also drops stored credentials.</summary>
    Task LogoutAsync(bool clearCredentials);

    Task SuspendAsync();

    void Resume();

    /// <summary>
    /// Writes the session's extra information for a log package into the folder.
    /// </summary>
    void LogExtraInfo(string systemTempDir);
}
