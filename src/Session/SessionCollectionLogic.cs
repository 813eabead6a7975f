using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Runs the sessions of the collection: profile selection, fail-over within a profile group,
/// logout, suspend and resume.
/// </summary>
public class SessionCollectionLogic
{
    private readonly SessionCollection _sessionCollection;

    /// <summary>When each profile's controller was first found unavailable, by profile id.</summary>
    private readonly Dictionary<string, DateTimeOffset> _unavailableSince = new();

    /// <summary>The session whose events this class handles.</summary>
    private ISessionLogic _session;

    public event Action OnSendCurrentState;

    /// <summary>
    /// Raised when the session of a newly selected profile connected or went back to idle.
    /// </summary>
    public event Action OnFinishProfileSwitch;

    /// <summary>
    /// Raised with the id of the profile selected, before its session starts.
    /// </summary>
    public event Action<string> OnProfileSelected;

    public SessionCollectionLogic(SessionCollection sessionCollection)
    {
        _sessionCollection = sessionCollection;
        _sessionCollection.OnSessionChanging += HandleSessionChanging;
    }

    /// <summary>
    /// True from the selection of a profile until its session connects or the user logs out.
    /// </summary>
    public bool ProfileSelectionOngoing { get; private set; }

    private ISessionLogic Current => _sessionCollection.CurrentSessionLogic;

    /// <summary>
    /// True when the current profile is in a group and is not the group's first profile.
    /// </summary>
    public bool IsFallbackSession()
    {
        var profile = Current?.Profile;
        return profile?.Grouping != null && GroupOf(profile).FirstOrDefault()?.Id != profile.Id;
    }

    /// <summary>
    /// The earliest time a profile of the current profile's group was found unavailable, or
    /// DateTimeOffset.MinValue when none was.
    /// </summary>
    public DateTimeOffset GetFirstUnavailableAtAtInGroup()
    {
        var profile = Current?.Profile;
        if (profile?.Grouping == null)
        {
            return DateTimeOffset.MinValue;
        }

        lock (_unavailableSince)
        {
            var times = GroupOf(profile).Where(p => _unavailableSince.ContainsKey(p.Id)).Select(p => _unavailableSince[p.Id]).ToList();
            return times.Count == 0 ? DateTimeOffset.MinValue : times.Min();
        }
    }

    /// <summary>
    /// Logs out of the current session and returns when it is idle; the fail-over record starts afresh.
    /// </summary>
    public void Logout(bool clearCredentials)
    {
        ProfileSelectionOngoing = false;
        lock (_unavailableSince)
        {
            _unavailableSince.Clear();
        }

        LogoutCurrent(clearCredentials);
        OnSendCurrentState?.Invoke();
    }

    public async Task SuspendAsync()
    {
        if (Current is { } session)
        {
            await session.SuspendAsync();
        }
    }

    public void Resume() => Current?.Resume();

    /// <summary>
    /// Stops the login of a profile being selected; the selection stays ongoing. Does nothing
    /// when no selection is ongoing.
    /// </summary>
    public void AbortProfileSelection()
    {
        if (!ProfileSelectionOngoing)
        {
            return;
        }

        Log.Info("Aborting the login of the selected profile");
        LogoutCurrent(false);
        OnSendCurrentState?.Invoke();
    }

    public void PortalBannerShown()
    {
        Current?.SessionDetailsHandler.Update(details => details.PortalBannerShown = true);
        OnSendCurrentState?.Invoke();
    }

    /// <summary>
    /// Asks the user, through the current session's actions, to apply a profile configuration.
    /// With no session (or one not signed in yet) there is no one to ask, so it is applied at once.
    /// </summary>
    public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfigurations)
    {
        if (Current?.UserActionLifeCycleLogic is { } userActions)
        {
            await userActions.ConsumeAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfigurations));
        }
        else
        {
            await applyProfileConfigurations();
        }
    }

    public void RemoveProfileConfigurationUserAction()
    {
        Current?.UserActionLifeCycleLogic?.RemoveRequests(typeof(ProfileConfigurationUpdateAction));
    }

    private void LogoutCurrent(bool clearCredentials)
    {
        if (Current is { } session)
        {
            // Run off the caller's context, so a UI context waiting here cannot block the logout.
            Task.Run(() => session.LogoutAsync(clearCredentials)).GetAwaiter().GetResult();
        }
    }

    private IEnumerable<Profile> GroupOf(Profile profile) =>
        _sessionCollection.Profiles.Where(p => p.Grouping == profile.Grouping);

    private void HandleSessionChanging(ISessionLogic session)
    {
        if (_session != null)
        {
            _session.OnConnectionStatusChanged -= HandleConnectionStatusChanged;
            _session.OnCollectiveFailoverTriggered -= HandleCollectiveFailover;
        }

        _session = session;
        ProfileSelectionOngoing = session != null;
        if (session == null)
        {
            return;
        }

        session.OnConnectionStatusChanged += HandleConnectionStatusChanged;
        session.OnCollectiveFailoverTriggered += HandleCollectiveFailover;
        OnProfileSelected?.Invoke(session.Profile.Id);
    }

    private void HandleConnectionStatusChanged()
    {
        var session = _session;
        switch (session?.ConnectionStatus)
        {
            case ConnectionStatus.Connected:
                ProfileSelectionOngoing = false;
                lock (_unavailableSince)
                {
                    _unavailableSince.Remove(session.Profile.Id);
                }

                OnFinishProfileSwitch?.Invoke();
                break;
            case ConnectionStatus.Idle:
                OnFinishProfileSwitch?.Invoke();
                break;
        }

        OnSendCurrentState?.Invoke();
    }

    /// <summary>
    /// Marks the session's profile unavailable and starts the next available profile of its
    /// group (after it in order, then from the group's start). Without a group, or with every
    /// profile of the group unavailable, the session stays.
    /// </summary>
    private void HandleCollectiveFailover()
    {
        var profile = _session?.Profile;
        if (profile?.Grouping == null)
        {
            Log.Info("Fail-over asked for a profile outside a group; staying.");
            return;
        }

        Profile next;
        lock (_unavailableSince)
        {
            _unavailableSince.TryAdd(profile.Id, DateTimeOffset.Now);
            var group = GroupOf(profile).ToList();
            var index = group.FindIndex(p => p.Id == profile.Id);
            next = group.Skip(index + 1).Concat(group.Take(index)).FirstOrDefault(p => !_unavailableSince.ContainsKey(p.Id));
        }

        if (next == null)
        {
            Log.Warn($"No available profile left in group '{profile.Grouping}'.");
            OnSendCurrentState?.Invoke();
            return;
        }

        Log.Info($"Failing over from {profile} to {next}");
        // The session raising this waits in its own loop; the switch logs it out, so it runs apart.
        _ = Task.Run(async () =>
        {
            try
            {
                await _sessionCollection.StartSessionAsync(next);
            }
            catch (Exception e)
            {
                Log.Error($"Fail-over to {next} failed: {e.Message}");
            }
        });
    }
}
