namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// The last profile switch and when it reached its status.
/// </summary>
public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; init; }

    public DateTimeOffset Timestamp { get; init; }
}
