using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Keeps the profiles and selects the one whose session runs.
/// </summary>
public class SetupLogic
{
    private const string Issue = "Sessions and status: profiles, setup, the session that joins everything, StatusProvider, and the example";

    public event Action OnSetupUpdated;

    public Task ReloadProfilesForWebAsync() => throw new NotImplementedException(Issue);

    /// <summary>
    /// Selects the profile, which starts its session.
    /// </summary>
    public Task SetProfileAsync(string id) => throw new NotImplementedException(Issue);

    public Task RemoveProfileAsync(Profile profile) => throw new NotImplementedException(Issue);

    /// <summary>
    /// True when the configuration was accepted and is to be applied from disk.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly) =>
        throw new NotImplementedException(Issue);

    public Task ApplyProfileConfigurationsFromDiskAsync() => throw new NotImplementedException(Issue);
}
