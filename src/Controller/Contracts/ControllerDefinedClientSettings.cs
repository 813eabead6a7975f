using Shared.Client.App;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Client settings the controller sends with the entitlement tokens.
/// </summary>
public class ControllerDefinedClientSettings
{
    /// <summary>Keep-me-signed-in as decided by the administrator; null leaves it to the user.</summary>
    public Toggle? KeepMeSignedIn { get; set; }

    /// <summary>Where the user finds help; null when the controller names none.</summary>
    public string? HelpUrl { get; set; }
}
