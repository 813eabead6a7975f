using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The configuration that answers login actions when no user is there (service mode).
/// </summary>
public interface IConfiguratorManager
{
    /// <summary>
    /// The configured credentials, or null.
    /// </summary>
    Credentials GetCredentials();
}
