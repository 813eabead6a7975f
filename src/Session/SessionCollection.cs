using Shared.Client.Logic.Components.Profiles;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The profiles and the session of the selected one. Sessions are made by the factory given, so
/// this class does not know how a session is built.
/// </summary>
public class SessionCollection(Func<Profile, ISessionLogic> createSession)
{
    private readonly SemaphoreSlim _switchLock = new(1, 1);

    /// <summary>
    /// Raised with the incoming session (null when none follows) while the old one is still current.
    /// </summary>
    public event Action<ISessionLogic> OnSessionChanging;

    /// <summary>
    /// Raised when a session of another profile is about to replace the current one.
    /// </summary>
    public event Action OnStartProfileSwitch;

    /// <summary>
    /// Null while no session is in use.
    /// </summary>
    public ISessionLogic CurrentSessionLogic { get; private set; }

    /// <summary>
    /// A snapshot: every change replaces the list, so callers may enumerate it while profiles change.
    /// </summary>
    public IReadOnlyList<Profile> Profiles { get; private set; } = [];

    public Profile SelectedProfile => CurrentSessionLogic?.Profile;

    public void UpdateProfiles(IEnumerable<Profile> profiles)
    {
        Profiles = profiles?.ToArray() ?? [];
    }

    /// <summary>
    /// Makes a session of the profile current and starts it. The profile of the current session
    /// is only started again when its session is idle.
    /// </summary>
    public async Task StartSessionAsync(Profile profile)
    {
        await _switchLock.WaitAsync();
        try
        {
            var current = CurrentSessionLogic;
            if (current?.Profile.Id == profile.Id)
            {
                current.Start();
                return;
            }

            if (current != null)
            {
                OnStartProfileSwitch?.Invoke();
            }

            Log.Info($"Starting a session for profile {profile}");
            var session = createSession(profile);
            await ReplaceAsync(session);
            session.Start();
        }
        finally
        {
            _switchLock.Release();
        }
    }

    /// <summary>
    /// Logs out of the current session and leaves none in use.
    /// </summary>
    public async Task EndSessionAsync()
    {
        await _switchLock.WaitAsync();
        try
        {
            await ReplaceAsync(null);
        }
        finally
        {
            _switchLock.Release();
        }
    }

    private async Task ReplaceAsync(ISessionLogic session)
    {
        var old = CurrentSessionLogic;
        if (old == null && session == null)
        {
            return;
        }

        OnSessionChanging?.Invoke(session);
        CurrentSessionLogic = session;
        if (old != null)
        {
            await old.LogoutAsync(false);
        }
    }
}
