namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Runs the sessions of the collection: profile selection, fail-over, logout, suspend and resume.
/// </summary>
public class SessionCollectionLogic
{
    private const string Issue = "Sessions and status: profiles, setup, the session that joins everything, StatusProvider, and the example";

    public event Action OnSendCurrentState;

    public event Action OnFinishProfileSwitch;

    /// <summary>
    /// Raised with the id of the profile selected.
    /// </summary>
    public event Action<string> OnProfileSelected;

    public bool ProfileSelectionOngoing { get; private set; }

    public bool IsFallbackSession() => throw new NotImplementedException(Issue);

    public DateTimeOffset GetFirstUnavailableAtAtInGroup() => throw new NotImplementedException(Issue);

    public void Logout(bool clearCredentials) => throw new NotImplementedException(Issue);

    public Task SuspendAsync() => throw new NotImplementedException(Issue);

    public void Resume() => throw new NotImplementedException(Issue);

    public void AbortProfileSelection() => throw new NotImplementedException(Issue);

    public void PortalBannerShown() => throw new NotImplementedException(Issue);

    public Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfigurations) => throw new NotImplementedException(Issue);

    public void RemoveProfileConfigurationUserAction() => throw new NotImplementedException(Issue);
}
