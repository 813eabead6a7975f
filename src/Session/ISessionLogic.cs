using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session of one profile: its login, controller and gateways.
/// </summary>
public interface ISessionLogic
{
    IActionCenter ActionCenter { get; }

    ControllerDefinedClientSettings ClientSettings { get; }

    string HelpUrl { get; }

    Profile Profile { get; }

    SessionDetailsHandler SessionDetailsHandler { get; }

    ConnectionStatus ConnectionStatus { get; }

    bool IsSuspended { get; }

    /// <summary>
    /// Writes the session's extra information for a log package into the folder.
    /// </summary>
    void LogExtraInfo(string systemTempDir);
}
