using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Keeps the profiles in the settings, selects the one whose session runs, and applies profile
/// configurations sent for a collective.
/// </summary>
public class SetupLogic
{
    private readonly ISettingsManager _settingsManager;
    private readonly SessionCollection _sessionCollection;

    /// <summary>Accepted configurations not yet applied, by the configuring collective's fingerprint.</summary>
    private readonly Dictionary<string, List<ProfileContract>> _pendingConfigurations = new();

    public event Action OnSetupUpdated;

    public SetupLogic(ISettingsManager settingsManager, SessionCollection sessionCollection)
    {
        _settingsManager = settingsManager;
        _sessionCollection = sessionCollection;
        _sessionCollection.UpdateProfiles(settingsManager.Profiles);
    }

    /// <summary>
    /// Adds a profile of the user's own and returns it.
    /// </summary>
    /// <exception cref="FormatException">no name, or not a controller URL</exception>
    public Profile AddProfile(string name, string controllerUrl, string caFingerprint, string identityProviderName, string grouping = null)
    {
        var profile = CreateProfile(name, controllerUrl, caFingerprint, identityProviderName, grouping, null);
        Save(_sessionCollection.Profiles.Append(profile));
        return profile;
    }

    /// <summary>
    /// Reads the profiles from the settings again (they change when the stored settings are
    /// replaced); a session whose profile is gone ends.
    /// </summary>
    public async Task ReloadProfilesForWebAsync()
    {
        Log.Info("Reloading profiles from the settings");
        _sessionCollection.UpdateProfiles(_settingsManager.Profiles);
        await EndSessionOfRemovedProfileAsync();
        OnSetupUpdated?.Invoke();
    }

    /// <summary>
    /// Selects the profile, which starts its session.
    /// </summary>
    /// <exception cref="ArgumentException">no profile has this id</exception>
    public async Task SetProfileAsync(string id)
    {
        var profile = _sessionCollection.Profiles.FirstOrDefault(p => p.Id == id)
                      ?? throw new ArgumentException($"No profile with id '{id}'.", nameof(id));
        await _sessionCollection.StartSessionAsync(profile);
        OnSetupUpdated?.Invoke();
    }

    /// <summary>
    /// Removes the profile; its session, if current, ends.
    /// </summary>
    public async Task RemoveProfileAsync(Profile profile)
    {
        Save(_sessionCollection.Profiles.Where(p => p.Id != profile.Id));
        await EndSessionOfRemovedProfileAsync();
    }

    /// <summary>
    /// Takes a collective's profile configuration. Applied at once with
    /// <paramref name="applyProfilesDirectly"/> (false is returned); otherwise kept for
    /// <see cref="ApplyProfileConfigurationsFromDiskAsync"/> and true is returned. False as well
    /// when it changes nothing. Applied at once, an invalid configuration is logged and dropped.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        var collective = configuringCollectiveIdentifier?.CaFingerprint;
        if (string.IsNullOrEmpty(collective) || profileSettings == null)
        {
            Log.Warn("Profile configuration without a collective; ignored.");
            return false;
        }

        var contracts = profileSettings.Profiles ?? [];
        lock (_pendingConfigurations)
        {
            _pendingConfigurations.Remove(collective);
            var current = _sessionCollection.Profiles.Where(p => p.ConfiguringCollective == collective)
                .Select(p => (p.Name, p.ControllerUrl, p.CaFingerprint, p.IdentityProviderName, p.Grouping));
            if (current.SequenceEqual(contracts.Select(c => (c.Name, NormalizeUrl(c.ControllerUrl), c.CaFingerprint, c.IdentityProvider, c.Group))))
            {
                Log.Info($"Profile configuration of collective {collective} changes nothing.");
                return false;
            }

            _pendingConfigurations[collective] = contracts.ToList();
        }

        if (!applyProfilesDirectly)
        {
            return true;
        }

        try
        {
            Task.Run(ApplyProfileConfigurationsFromDiskAsync).GetAwaiter().GetResult();
        }
        catch (ErrorMessageException e)
        {
            Log.Error($"Profile configuration of collective {collective} not applied: {e.Message}");
        }

        return false;
    }

    /// <summary>
    /// Applies the configurations kept by <see cref="HandleProfileConfiguration"/>: each replaces
    /// the profiles its collective configured before (a profile keeps its id when its name stays)
    /// and marks the collective as managed by an administrator. A collective with an invalid
    /// profile changes nothing and is dropped; the others are applied, then its error is thrown.
    /// </summary>
    /// <exception cref="ErrorMessageException">a profile without name, controller URL, CA fingerprint or identity provider, or a name twice</exception>
    public async Task ApplyProfileConfigurationsFromDiskAsync()
    {
        List<Profile> profiles;
        List<string> collectives = [];
        ErrorMessageException error = null;
        lock (_pendingConfigurations)
        {
            profiles = _sessionCollection.Profiles.ToList();
            foreach (var (collective, contracts) in _pendingConfigurations)
            {
                try
                {
                    profiles = Configure(profiles, collective, contracts);
                    collectives.Add(collective);
                }
                catch (ErrorMessageException e)
                {
                    error = e;
                }
            }

            _pendingConfigurations.Clear();
        }

        Log.Info($"Applying the profile configurations of {string.Join(", ", collectives)}");
        _settingsManager.ProfilesControlledByAdminCollectives = (_settingsManager.ProfilesControlledByAdminCollectives ?? []).Union(collectives).ToList();
        Save(profiles);
        await EndSessionOfRemovedProfileAsync();
        if (error != null)
        {
            throw error;
        }
    }

    /// <summary>The profiles with the collective's configured ones replaced by its contracts'.</summary>
    private static List<Profile> Configure(List<Profile> current, string collective, List<ProfileContract> contracts)
    {
        var profiles = current.ToList();
        var old = profiles.Where(p => p.ConfiguringCollective == collective).ToList();
        profiles.RemoveAll(old.Contains);
        foreach (var contract in contracts)
        {
            if (string.IsNullOrEmpty(contract.CaFingerprint) || string.IsNullOrEmpty(contract.IdentityProvider)
                || profiles.Any(p => p.ConfiguringCollective == collective && p.Name == contract.Name))
            {
                throw new ErrorMessageException($"Profile '{contract.Name}' is incomplete or named twice.");
            }

            Profile profile;
            try
            {
                profile = CreateProfile(contract.Name, contract.ControllerUrl, contract.CaFingerprint, contract.IdentityProvider, contract.Group, collective);
            }
            catch (FormatException e)
            {
                throw new ErrorMessageException(e.Message);
            }

            profile.Id = old.FirstOrDefault(p => p.Name == profile.Name)?.Id ?? profile.Id;
            profiles.Add(profile);
        }

        return profiles;
    }

    private static Profile CreateProfile(string name, string controllerUrl, string caFingerprint, string identityProviderName, string grouping, string collective)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new FormatException("A profile needs a name.");
        }

        return new Profile
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            ControllerUrl = new ControllerUrl(controllerUrl).ToString(),
            CaFingerprint = caFingerprint,
            IdentityProviderName = identityProviderName,
            Grouping = grouping,
            ConfiguringCollective = collective,
        };
    }

    private static string NormalizeUrl(string url)
    {
        try
        {
            return new ControllerUrl(url).ToString();
        }
        catch (FormatException)
        {
            return url;
        }
    }

    private void Save(IEnumerable<Profile> profiles)
    {
        var list = profiles.ToList();
        _settingsManager.Profiles = list;
        _sessionCollection.UpdateProfiles(list);
        OnSetupUpdated?.Invoke();
    }

    private async Task EndSessionOfRemovedProfileAsync()
    {
        var selected = _sessionCollection.SelectedProfile;
        if (selected != null && _sessionCollection.Profiles.All(p => p.Id != selected.Id))
        {
            Log.Info($"Profile {selected} was removed; ending its session.");
            await _sessionCollection.EndSessionAsync();
        }
    }
}
