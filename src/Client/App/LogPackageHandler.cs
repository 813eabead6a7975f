using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.App;

/// <summary>
/// Packs the logs, with what the session adds, into one zip file.
/// </summary>
public class LogPackageHandler
{
    /// <summary>
    /// Raised while packing with the system temp folder; the handler writes its extra information there.
    /// </summary>
    public event Func<string, AppShortcutStore> OnSaveLogs;

    /// <summary>
    /// Returns the path of the zip file.
    /// </summary>
    public string SaveLogs()
    {
        throw new NotImplementedException("Sessions and status: profiles, setup, the session that joins everything, StatusProvider, and the example");
    }
}
