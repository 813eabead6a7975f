/*
 * Exercises SetupLogic and SessionCollectionLogic over a SessionCollection whose sessions are
 * FakeSessions. A FakeSession only keeps a connection status and raises status and fail-over
 * events on request. Both logic objects share that collection, so profiles set through _setup show
 * up in _logic's events and checks. The tests cover adding, switching and removing profiles,
 * keeping and applying admin profile configurations per collective, fail-over within a profile
 * group, and the saved log package.
 */
using System.IO.Compression;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using static Shared.Client.App.Connection.ConnectionStatus;
using Xunit;

namespace Shared.Client.Logic.Tests;

public class SetupTests
{
    /// <summary>
    /// Each test instance stores its settings in a new folder under the temp path.
    /// </summary>
    private readonly SettingsManager _settings = new(new SecureStorage(Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid())));
    private readonly SessionCollection _sessions = new(p => new FakeSession(p));
    private readonly SessionCollectionLogic _logic;
    private readonly SetupLogic _setup;

    public SetupTests() => (_logic, _setup) = (new(_sessions), new(_settings, _sessions));

    /// <summary>
    /// Every session the collection creates is a FakeSession, so the cast holds whenever a profile
    /// is selected.
    /// </summary>
    private FakeSession Current => (FakeSession)_sessions.CurrentSessionLogic;

    [Fact]
    public async Task ProfilesAreAddedSelectedSwitchedAndRemoved()
    {
        // Selecting A and then B fires OnProfileSelected for each, but OnStartProfileSwitch only
        // once, for the move from A to B. The first session ends Idle and the new one starts
        // LoggingIn.
        var a = _setup.AddProfile("A", "127.0.0.1:8443", "aa", "u");
        var b = _setup.AddProfile("B", "127.0.0.1:9443", "bb", "u");
        var (selected, switches) = (new List<string>(), 0);
        _logic.OnProfileSelected += selected.Add;
        _sessions.OnStartProfileSwitch += () => switches++;
        await _setup.SetProfileAsync(a.Id);
        var first = Current;
        await _setup.SetProfileAsync(b.Id);
        Assert.Equal([a.Id, b.Id], selected);
        Assert.Equal((1, Idle, LoggingIn), (switches, first.ConnectionStatus, Current.ConnectionStatus));
        // Removing the selected profile leaves no current session. Reloading for web gives back
        // only A, with its address turned into an https URL, and selecting the removed B throws
        // ArgumentException.
        await _setup.RemoveProfileAsync(b);
        Assert.Null(_sessions.CurrentSessionLogic);
        await _setup.ReloadProfilesForWebAsync();
        Assert.Equal([("A", "https://127.0.0.1:8443/")], _sessions.Profiles.Select(p => (p.Name, p.ControllerUrl)));
        await Assert.ThrowsAsync<ArgumentException>(() => _setup.SetProfileAsync(b.Id));
    }

    [Fact]
    public async Task ProfileConfigurationIsKeptThenAppliedForItsCollective()
    {
        var own = _setup.AddProfile("Own", "127.0.0.1:1", "aa", "u");
        var ca = new ConfiguringCollectiveIdentifier { CaFingerprint = "ca1" };
        // Builds one profile contract per name for collective ca1. The name Bad gets an http URL,
        // which makes that configuration fail.
        ProfileSettingsContract Config(params string[] names) => new() { Profiles = names.Select(n => new ProfileContract
            { Name = n, ControllerUrl = n == "Bad" ? "http://x" : "127.0.0.1:2", CaFingerprint = "ca1", IdentityProvider = "u" }).ToList() };

        // With false the configuration is kept and true is returned. Applying it later through the
        // user action adds X and Y after the own profile and marks ca1 as admin-controlled.
        // Handing over the same configuration again returns false.
        Assert.True(_setup.HandleProfileConfiguration(Config("X", "Y"), ca, false));
        await _logic.AddProfileConfigurationUserActionAsync(_setup.ApplyProfileConfigurationsFromDiskAsync);
        Assert.Equal(["Own", "X", "Y"], _sessions.Profiles.Select(p => p.Name));
        Assert.Contains("ca1", _settings.ProfilesControlledByAdminCollectives);
        Assert.False(_setup.HandleProfileConfiguration(Config("X", "Y"), ca, false));

        // Applied directly: Y keeps its id, X goes, the user's own profile stays.
        var y = _sessions.Profiles.Single(p => p.Name == "Y");
        Assert.False(_setup.HandleProfileConfiguration(Config("Y", "Z"), ca, true));
        Assert.Equal([(own.Id, null), (y.Id, "ca1")], _sessions.Profiles.Take(2).Select(p => (p.Id, p.ConfiguringCollective)));
        // A bad collective is dropped with its error, and does not hold back another one.
        var names = _sessions.Profiles.Select(p => p.Name).ToList();
        // Applied directly, Q and Bad fail and change nothing. Kept instead, they are stored
        // alongside a configuration for ca2. Applying from disk then throws for ca1 but still adds
        // W from ca2.
        Assert.False(_setup.HandleProfileConfiguration(Config("Q", "Bad"), ca, true));
        Assert.Equal(names, _sessions.Profiles.Select(p => p.Name));
        Assert.True(_setup.HandleProfileConfiguration(Config("Q", "Bad"), ca, false));
        Assert.True(_setup.HandleProfileConfiguration(Config("W"), new ConfiguringCollectiveIdentifier { CaFingerprint = "ca2" }, false));
        await Assert.ThrowsAsync<ErrorMessageException>(_setup.ApplyProfileConfigurationsFromDiskAsync);
        Assert.Equal(names.Append("W"), _sessions.Profiles.Select(p => p.Name));
    }

    [Fact]
    public async Task FailOverMovesToTheNextAvailableProfileOfTheGroup()
    {
        var p1 = _setup.AddProfile("P1", "127.0.0.1:1", "aa", "u", "g");
        var p2 = _setup.AddProfile("P2", "127.0.0.1:2", "bb", "u", "g");
        var finished = 0;
        _logic.OnFinishProfileSwitch += () => finished++;
        await _setup.SetProfileAsync(p1.Id);
        Assert.Equal((false, DateTimeOffset.MinValue), (_logic.IsFallbackSession(), _logic.GetFirstUnavailableAtAtInGroup()));

        // Taken before the fail-over, so the recorded first-unavailable time must lie between it
        // and now.
        var failedAt = DateTimeOffset.Now;
        Current.Raise(failOver: true);
        // The switch to P2 runs in the background. The loop polls every 10 ms, for at most ten
        // seconds, until the P2 session is LoggingIn.
        for (var end = DateTime.UtcNow.AddSeconds(10); !(Current.Profile == p2 && Current.ConnectionStatus == LoggingIn); await Task.Delay(10))
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
        }

        Assert.True(_logic.IsFallbackSession());
        Assert.InRange(_logic.GetFirstUnavailableAtAtInGroup(), failedAt, DateTimeOffset.Now);
        Current.Raise(Connected);
        Assert.False(_logic.ProfileSelectionOngoing);

        Current.Raise(failOver: true); // P1 is still unavailable: stay on P2.
        Assert.Same(p2, _sessions.SelectedProfile);
        // Logout leaves the session Idle and clears the first-unavailable time. By then two
        // profile switches have finished.
        _logic.Logout(false);
        Assert.Equal((Idle, DateTimeOffset.MinValue, 2), (Current.ConnectionStatus, _logic.GetFirstUnavailableAtAtInGroup(), finished));
    }

    [Fact]
    public void SavedLogsHoldTheLogAndTheExtraInformation()
    {
        // A unique marker is logged so the test can find it among the zipped logs. OnSaveLogs
        // writes an extra file into the folder it is given, and the archive holds that file under
        // extra/.
        var (marker, handler) = ("log-marker-" + Guid.NewGuid(), new LogPackageHandler());
        Log.Error(marker);
        handler.OnSaveLogs += dir => { File.WriteAllText(Path.Combine(dir, "session.txt"), "extra"); return new(); };

        using var zip = ZipFile.OpenRead(handler.SaveLogs());
        string Read(ZipArchiveEntry e) => new StreamReader(e.Open()).ReadToEnd();
        Assert.Contains(zip.Entries, e => !e.FullName.StartsWith("extra/") && Read(e).Contains(marker));
        Assert.Equal("extra", Read(zip.GetEntry("extra/session.txt")));
    }

    // Stands in for the session (written later): only its status and fail-over events.
    private sealed class FakeSession(Profile profile) : ISessionLogic
    {
        public event Action OnConnectionStatusChanged, OnCollectiveFailoverTriggered;
        public Profile Profile => profile;
        public IActionCenter ActionCenter => null;
        public UserActionLifeCycleLogic UserActionLifeCycleLogic => null;
        public ControllerDefinedClientSettings ClientSettings => null;
        public string HelpUrl => null;
        public SessionDetailsHandler SessionDetailsHandler => null;
        public ConnectionStatus ConnectionStatus { get; private set; }
        public bool IsSuspended => false;
        /// <summary>
        /// Start and LogoutAsync change the status through Raise, so the collection sees LoggingIn
        /// and Idle. LogoutAsync raises Idle on the thread pool.
        /// </summary>
        public void Start() => Raise(LoggingIn);
        public Task LogoutAsync(bool clear) => Task.Run(() => Raise(Idle));
        public Task SuspendAsync() => null;
        public void Resume() { }
        public void LogExtraInfo(string dir) { }

        public void Raise(ConnectionStatus? status = null, bool failOver = false)
        {
            // A null status keeps the current one, so Raise(failOver: true) fires only the
            // fail-over event.
            ConnectionStatus = status ?? ConnectionStatus;
            (failOver ? OnCollectiveFailoverTriggered : OnConnectionStatusChanged)?.Invoke();
        }
    }
}
