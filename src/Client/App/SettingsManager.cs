using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// The app's settings, kept in the secure storage's "settings" under their property names
/// ("Profile", "Profiles", "AutoStart", "AutoSaml", "KeepCredentials", "PinCaching", "NoIntroMessage",
/// "PreferredAuthenticationCertificateName", "ProfilesControlledByAdminCollectives" as a JSON list,
/// and "MessageOfTheDay:&lt;collective&gt;" = the confirmed message), so a loaded blob changes them.
/// Service and web mode are the app's and given to the constructor.
/// </summary>
public class SettingsManager(SecureStorage storage, bool isService = false, bool isWeb = false) : ISettingsManager
{
    public string Profile
    {
        get => storage.GetSetting(nameof(Profile));
        set => storage.SetSetting(nameof(Profile), value);
    }

    /// <summary>Kept as a JSON list (a profile's fetched identity provider is not stored).</summary>
    public IReadOnlyList<Profile> Profiles
    {
        get => storage.GetSetting(nameof(Profiles)) is { } json ? Serializer.ToObject<List<Profile>>(json) : [];
        set => storage.SetSetting(nameof(Profiles), Serializer.ToJson(value ?? []));
    }

    public bool IsService { get; } = isService;

    public bool IsWeb { get; } = isWeb;

    public bool AutoStart
    {
        get => GetFlag(nameof(AutoStart));
        set => SetFlag(nameof(AutoStart), value);
    }

    public bool AutoSaml
    {
        get => GetFlag(nameof(AutoSaml));
        set => SetFlag(nameof(AutoSaml), value);
    }

    public bool KeepCredentials
    {
        get => GetFlag(nameof(KeepCredentials));
        set => SetFlag(nameof(KeepCredentials), value);
    }

    public bool PinCaching
    {
        get => GetFlag(nameof(PinCaching));
        set => SetFlag(nameof(PinCaching), value);
    }

    public bool NoIntroMessage
    {
        get => GetFlag(nameof(NoIntroMessage));
        set => SetFlag(nameof(NoIntroMessage), value);
    }

    public string PreferredAuthenticationCertificateName => storage.GetSetting(nameof(PreferredAuthenticationCertificateName));

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => storage.GetSetting(nameof(ProfilesControlledByAdminCollectives)) is { } json
            ? Serializer.ToObject<List<string>>(json)
            : [];
        set => storage.SetSetting(nameof(ProfilesControlledByAdminCollectives), value == null ? null : Serializer.ToJson(value));
    }

    public bool IsConfirmedMessageOfTheDay(string collective, string message) =>
        message != null && storage.GetSetting($"MessageOfTheDay:{collective}") == message;

    public void Wipe() => storage.ClearSettings();

    private bool GetFlag(string name) => bool.TryParse(storage.GetSetting(name), out var value) && value;

    private void SetFlag(string name, bool value) => storage.SetSetting(name, value.ToString());
}
