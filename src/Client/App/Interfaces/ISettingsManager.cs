using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The persistent settings of the app.
/// </summary>
public interface ISettingsManager
{
    /// <summary>
    /// The id of the selected profile; stored credentials are kept per profile id.
    /// </summary>
    string Profile { get; set; }

    /// <summary>
    /// The stored profiles, in order; never null. Each is kept as JSON (its IdentityProvider is not stored).
    /// </summary>
    IReadOnlyList<Profile> Profiles { get; set; }

    bool IsService { get; }

    bool IsWeb { get; }

    bool AutoStart { get; set; }

    bool AutoSaml { get; set; }

    bool KeepCredentials { get; set; }

    bool PinCaching { get; set; }

    bool NoIntroMessage { get; set; }

    string PreferredAuthenticationCertificateName { get; }

    /// <summary>
    /// The collectives whose profiles an administrator manages.
    /// </summary>
    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    /// <summary>
    /// True when the user confirmed this message of the day of the collective before.
    /// </summary>
    bool IsConfirmedMessageOfTheDay(string collective, string message);

    void Wipe();
}
