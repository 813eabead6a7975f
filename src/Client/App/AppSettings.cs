using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.App;

/// <summary>
/// The app's current settings as the UI sees them; StatusProvider copies them into the settings manager.
/// </summary>
public class AppSettings
{
    public bool AutoSaml { get; set; }

    public bool AutoStart { get; set; }

    public bool KeepCredentials { get; set; }

    public bool PinCaching { get; set; }

    public bool NoIntroMessage { get; set; }

    public string BrowserHost { get; set; }

    /// <summary>
    /// Never null: it starts as a finished switch, so a finish without a start changes nothing.
    /// </summary>
    public SwitchingProfileInformation LastProfileSwitch { get; set; } = new() { SwitchingStatus = ProfileSwitching.Done };

    public AppSettingsSetup Setup { get; } = new();
}
