/*
 * Exercises StatusProvider end to end. Each test builds the provider the way a caller does
 * (Caller) on its own temp folder, adds profiles that point at the shared ControllerStandIn, and
 * drives real SessionLogic instances that talk to the VpnDriverStandIn's port on loopback.
 * StandInHosts is a class fixture, so the controller, the driver and their settings outlive a
 * single test; tests that change them restore them in finally blocks. Sessions work on their own
 * threads, so assertions that depend on them poll through Until.
 */
using System.Buffers.Text;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Extensions;
using Shared.Service.Ipc;
using Shared.Utility.Json;
using Stubs.VpnDriver;
using Xunit;
using static Shared.Client.App.Connection.ConnectionStatus;

namespace Shared.Client.Logic.Tests;

/// <summary>The controller and driver stand-ins, shared by the tests of a class (users alice: site-a, site-b; push: site-a, push on-boarding).</summary>
public sealed class StandInHosts : IAsyncLifetime
{
    public ControllerStandIn Controller { get; private set; }
    public VpnDriverStandIn Driver { get; private set; }

    public async Task InitializeAsync()
    {
        // Starts the controller with two sites of one gateway each and adds a push-OTP user; the
        // tests connect through both sites and use the push user for on-boarding.
        Controller = await ControllerStandIn.StartAsync(s =>
        {
            s.HelpUrl = "https://help.test/";
            s.Gateways = [new() { Site = "site-a", Id = "gw-a", Address = "a.gateway.test", Protocol = "udp", Weight = 1 },
                new() { Site = "site-b", Id = "gw-b", Address = "b.gateway.test", Protocol = "udp", Weight = 1 }];
            s.Users.Add(new() { Name = "push", Password = "secret", Sites = ["site-a"], Otp = "Push" });
        });
        Driver = new VpnDriverStandIn(new VpnDriverStandInSettings { TokenKey = Controller.Server.Tokens.Key });
        Driver.Start();
    }

    public async Task DisposeAsync()
    {
        Driver.Dispose();
        await Controller.DisposeAsync();
    }
}

// StatusProvider over real sessions (SessionLogic) against the stand-ins, joined as a caller joins them.
public class StatusProviderTests : IClassFixture<StandInHosts>, IDisposable
{
    private readonly StandInHosts _hosts;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "status-" + Guid.NewGuid());
    private readonly SecureStorage _storage;
    private readonly SettingsManager _settings;
    private readonly AppSettings _app = new();
    /// <summary>
    /// One claims handler is shared by every session and provider built through Caller, including a
    /// second Caller in the same test.
    /// </summary>
    private readonly DeviceClaimsHandler _claims = new();
    private readonly SessionCollection _sessions;
    private readonly StatusProvider _status;

    public StatusProviderTests(StandInHosts hosts)
    {
        _hosts = hosts;
        (_storage, _settings, _sessions) = Caller(_folder, false, out _status);
    }

    private (SecureStorage, SettingsManager, SessionCollection) Caller(string folder, bool service, out StatusProvider status, AppSettings app = null)
    {
        // Without an explicit AppSettings the second caller shares this instance's, so its
        // app-level changes show up in _app.
        app ??= _app;
        var storage = new SecureStorage(folder);
        var settings = new SettingsManager(storage, service);
        var sessions = new SessionCollection(p => new SessionLogic(p, settings, storage, app, _claims, "127.0.0.1", _hosts.Driver.Port));
        status = new StatusProvider(new SetupLogic(settings, sessions), new LogPackageHandler(), settings, storage, _claims, app, sessions)
            { SessionCollectionLogic = new SessionCollectionLogic(sessions) };
        return (storage, settings, sessions);
    }

    public void Dispose()
    {
        // Logging out first ends any session, which also removes its sites from the shared driver
        // before the next test; the folder is deleted only afterwards.
        _status.Logout(false);
        Directory.Delete(_folder, true);
    }

    private ISessionLogic Current => _sessions.CurrentSessionLogic;
    private static Profile Web => new() { Id = "web", Name = "Web", ControllerUrl = "https://127.0.0.1:1/" };

    /// <summary>
    /// Adds a profile for the shared controller with its CA fingerprint and the local identity
    /// provider; group puts it in a fail-over group.
    /// </summary>
    private Profile Add(string name, string url = null, string group = null) =>
        _status.SetupLogic.AddProfile(name, url ?? _hosts.Controller.Url, _hosts.Controller.CaFingerprint, "local", group);

    /// <summary>
    /// Binds an ephemeral loopback port and frees it again, giving an address with no listener
    /// behind it, so a session using it cannot reach a controller.
    /// </summary>
    private static string DeadUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        listener.Stop(); // nothing listens on its port now
        return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static void Until(Func<bool> condition) => DriverStandIn.Until(condition);

    private void SignIn(string user = "alice", bool rememberMe = false)
    {
        CredentialsLoginAction login = null;
        // The assignment inside the condition keeps the action found; an action already submitted
        // and still authenticating is skipped.
        Until(() => (login = _status.GetPendingConsumerActions().OfType<CredentialsLoginAction>().FirstOrDefault(a => !a.Authenticating)) != null);
        login.Username = user;
        login.Password = new SecureBytes("secret"u8.ToArray());
        login.RememberMe = rememberMe;
        login.Submit();
    }

    // Connected, and the switch finished (its handlers run after the status is set).
    private void Connect(Profile profile)
    {
        _status.SwitchProfile(profile.Id);
        SignIn();
        Until(() => _status.ConnectionStatus == Connected && !_status.ProfileSelectionOngoing);
    }

    /// <summary>
    /// Counts the login messages the site-a gateway has received; before that gateway exists the
    /// count is 0.
    /// </summary>
    private int Logins() => _hosts.Driver.Gateway("site-a")?.Messages.Count(m => m == "login") ?? 0;

    [Fact]
    public void SessionChangeRewiresUiEvents_SamlLinkToFirstSubscriber()
    {
        var (a, b) = (Add("A"), Add("B"));
        var (pending, links, saml, web) = (0, new List<string>(), new List<string>(), 0);
        _status.OnPendingConsumerActionsUpdated += () => pending++;
        _status.OnSendWeblink += links.Add;
        _status.OnSendSamlLink += (url, _) => saml.Add("first " + url);
        _status.OnSendSamlLink += (url, _) => saml.Add("second " + url);
        _status.OnWebStatusUpdated += () => web++;

        _status.SwitchProfile(a.Id);
        var first = Current;
        // The update event follows the list change on the session's thread.
        Until(() => pending > 0 && _status.GetPendingConsumerActions().OfType<CredentialsLoginAction>().Any());
        _status.SwitchProfile(b.Id);
        // The new session's login asks for credentials after its start raised the web status.
        Until(() => Current != first && first.ConnectionStatus == Idle && Current.ActionCenter.GetPendingConsumerActions().OfType<CredentialsLoginAction>().Any());
        // Switching away leaves the first session idle with no pending actions.
        Assert.Empty(first.ActionCenter.GetPendingConsumerActions());

        web = 0;
        // The new handler adds 10 and the old one 1, so a total of 11 means the single banner
        // update reached both: handlers added after the session change are wired as well.
        _status.OnWebStatusUpdated += () => web += 10; // subscribed after the session was set
        // Only the current session's weblinks are forwarded, so links holds just "new".
        first.ActionCenter.SendWeblink("old");
        Current.ActionCenter.SendWeblink("new");
        Current.ActionCenter.SendSamlLink("s1", null);
        Current.ActionCenter.SendSamlLink("s2", Guid.NewGuid());
        Current.SessionDetailsHandler.Update(d => d.PortalBannerShown = true);
        Assert.Equal(["new"], links);
        // A SAML link with a null second argument goes to the first subscriber only (s1); one with
        // an id goes to all of them (s2).
        Assert.Equal(["first s1", "first s2", "second s2"], saml);
        Assert.Equal(11, web);
    }

    [Fact]
    public void LogoutEndsSession_ReloadPutOffWhileConnected()
    {
        var a = Add("A");
        Connect(a);
        Assert.Equal(["site-a", "site-b"], _hosts.Driver.SiteIds.Order());
        Assert.Equal("https://help.test/", _status.HelpUrl);

        _settings.Profiles = [a, Web];
        // While the session is connected the reload is put off, so the collection still holds just
        // A.
        _status.ReloadWebProfiles();
        Assert.Single(_sessions.Profiles);

        _status.Logout(false);
        Assert.Equal(Idle, _status.ConnectionStatus);
        // Logout removes the sites from the driver and clears the help URL taken from the
        // controller.
        Assert.Empty(_hosts.Driver.SiteIds);
        Assert.Null(_status.ClientSettings.HelpUrl);
        Until(() => _sessions.Profiles.Count == 2);
    }

    [Fact]
    public async Task SuspendStopsTicks_ResumeRelinksDriver()
    {
        Connect(Add("A"));
        var (logins, events) = (Logins(), 0);
        _status.OnSuspendOrResume += () => events++;
        await _status.SuspendAsync();
        Assert.True(_status.Suspended);

        // The driver drops its client while the session is suspended; after 1.5 s the gateway has
        // seen no new login, so the suspended session did not link again.
        _hosts.Driver.DropClient();
        await Task.Delay(1500);
        Assert.Equal(logins, Logins());

        _status.Resume();
        // After Resume the session links to the driver again and logs in once more.
        Until(() => Logins() > logins && _status.ConnectionStatus == Connected);
        Assert.Equal((false, 2), (_status.Suspended, events));
    }

    [Fact]
    public void SwitchRecordedUntilNewSessionConnects()
    {
        var (a, b) = (Add("A"), Add("B"));
        Connect(a);
        var first = Current;

        _status.SwitchProfile(b.Id);
        Until(() => Current != first);
        // Before the new session connects, the switch is recorded as Switching, the selection is
        // ongoing, and settings already name B.
        Assert.Equal((ProfileSwitching.Switching, true, b.Id), (_app.LastProfileSwitch.SwitchingStatus, _status.ProfileSelectionOngoing, _settings.Profile));
        SignIn();
        Until(() => _status.ConnectionStatus == Connected && _app.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Done);
        // The switch is marked Done only once B's session connects; the old session is idle by
        // then.
        Assert.Equal((false, Idle), (_status.ProfileSelectionOngoing, first.ConnectionStatus));
    }

    [Fact]
    public void ReloadWhenIdle_ClearProfiles_WipeData()
    {
        var a = Add("A");
        _settings.Profiles = [a, Web];
        _status.ReloadWebProfiles();
        // Reloading while idle is not put off, but it runs on another thread, so the count is
        // polled.
        Until(() => _sessions.Profiles.Count == 2);

        _status.SwitchProfile(a.Id);
        var session = Current;
        // ClearProfiles ends the current session and drops both the collection's current session
        // and the stored profiles.
        _status.ClearProfiles();
        Until(() => Current == null && session.ConnectionStatus == Idle);
        Assert.Empty(_settings.Profiles);

        _storage.StoreCredentials(new Credentials("alice", new SecureBytes("secret"u8.ToArray())), a.Id);
        _settings.AutoSaml = true;
        _status.WipeData();
        Assert.Equal((false, false), (_storage.HasCredentials(a.Id), _settings.AutoSaml));
    }

    [Fact]
    public void ReadyLoadsStoredSettingsBlob()
    {
        var a = Add("A");
        // The blob is JSON with a settings map of string values; Profiles is itself a JSON string
        // nested in that map.
        var blob = Serializer.ToJson(new { settings = new Dictionary<string, string>
        {
            ["AutoSaml"] = "true", ["NoIntroMessage"] = "true", ["Profiles"] = Serializer.ToJson(new[] { a, Web }),
        } });
        bool? autoLoginAtReady = null;
        // Records ShouldAutoLogin at the moment OnReady is raised; it is false then and true
        // afterwards, so the AutoLogin flag is applied after OnReady.
        _status.OnReady += () => autoLoginAtReady = _status.ShouldAutoLogin;
        _status.Ready(new ReadyParams { StoredSettingsBlob = blob, AutoLogin = true });

        Assert.Equal((true, true, true), (_app.AutoSaml, _app.NoIntroMessage, _status.SessionDetailsHandler.SessionDetails.PortalBannerShown));
        Assert.Equal((false, true), (autoLoginAtReady, _status.ShouldAutoLogin));
        Assert.Equal(["A", "Web"], _sessions.Profiles.Select(p => p.Name));
        _status.SwitchProfile(a.Id);
        Assert.True(Current.SessionDetailsHandler.SessionDetails.PortalBannerShown);
    }

    [Fact]
    public void SettersStoreExceptInServiceMode_PinCachingOffDropsPin()
    {
        _status.SetAutoStart(true);
        _status.SetKeepCredentials(true);
        _status.SetNoIntroMessage(true);
        Assert.True(_settings.AutoStart && _settings.KeepCredentials && _settings.NoIntroMessage);
        // A service-mode caller on a subfolder that shares _app: its setter reaches the
        // AppSettings but is not stored in its settings.
        var (_, serviceSettings, _) = Caller(_folder + "/service", true, out var service);
        service.SetAutoSaml(true);
        Assert.Equal((true, false), (_app.AutoSaml, serviceSettings.AutoSaml));

        var dead = Add("Dead", DeadUrl());
        _status.SwitchProfile(dead.Id);
        Until(() => Current.ConnectionStatus == Idle);
        Assert.NotNull(Current.SessionDetailsHandler.SessionDetails.ErrorMessage);
        // SetAutoStart runs while the current profile's provider has no certificate chosen.
        dead.IdentityProvider = new CertificateProvider("certs"); // no certificate chosen yet
        _status.SetAutoStart(false);
        Assert.False(_settings.AutoStart);
        using var key = ECDsa.Create();
        // A self-signed certificate valid for one day, with a stored PIN, so SetPinCaching has a
        // PIN to drop.
        var certificate = new CertificateRequest("CN=user", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        var provider = new CertificateProvider("certs") { SecureCertificate = new SecureCertificate(certificate, SecureCertificatePurpose.CertificateStore) };
        provider.SecureCertificate.StoreCertificatePin("1234".ToSecureString());
        dead.IdentityProvider = provider;
        // Turning PIN caching off removes the PIN stored on the current profile's certificate.
        _status.SetPinCaching(false);
        Assert.Null(provider.SecureCertificate.FetchCertificatePin());

        var culture = CultureInfo.CurrentUICulture;
        // A POSIX-style locale with an underscore and an encoding suffix becomes the .NET culture
        // name de-DE.
        _status.SetLocale("de_DE.UTF-8");
        Assert.Equal("de-DE", CultureInfo.CurrentUICulture.Name);
        (CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentUICulture) = (culture, null);
        _status.SetSystemInformation("fr_FR", "linux", "6.1", "device-7", new { name = "browser" }, "host.test");
        Assert.Equal("host.test", _app.BrowserHost);
        // The device id ends up in the claims token, whose payload is the second dot-separated
        // part, base64url-encoded JSON.
        Assert.Contains("device-7", Encoding.UTF8.GetString(Base64Url.DecodeFromChars(_claims.DeviceClaimsToken.Token.Split('.')[1])));
    }

    [Fact]
    public void SaveLogsAddsSessionInformation()
    {
        Connect(Add("A"));
        // SaveLogs returns the path of a zip; the session information is written under
        // extra/session.txt with the status and per-gateway state.
        using var zip = ZipFile.OpenRead(_status.SaveLogs());
        var session = new StreamReader(zip.GetEntry("extra/session.txt")!.Open()).ReadToEnd();
        Assert.Contains("Status: Connected", session);
        Assert.Contains("Gateway site-b/gw-b: connected", session);
        Assert.NotNull(zip.GetEntry("extra/app-shortcuts.json"));
    }

    [Fact]
    public async Task ConfigurationAppliedByUserAction_IgnoredWithoutCollective()
    {
        Connect(Add("A"));
        var config = new ProfileSettingsContract { Profiles = [new() { Name = "Admin", ControllerUrl = _hosts.Controller.Url, CaFingerprint = "ca", IdentityProvider = "local" }] };
        var pushes = 0;
        _status.OnSendCurrentState += () => pushes++;
        // With no collective, or with no configuration, the update is ignored: no state push and
        // no auto-login.
        await _status.NotifyOnProfileConfigurationsUpdatedAsync(null, new() { CaFingerprint = "ca" }, false);
        await _status.NotifyOnProfileConfigurationsUpdatedAsync(config, null, false);
        Assert.Equal((0, false), (pushes, _status.ShouldAutoLogin));

        await _status.NotifyOnProfileConfigurationsUpdatedAsync(config, new() { CaFingerprint = "ca" }, false);
        // With both, the update becomes a user action with a fixed id, and the profiles stay
        // unchanged until the user submits it.
        var action = Assert.IsType<ProfileConfigurationUpdateAction>(_status.GetUserActionFromId("profile-configuration-update"));
        Assert.Single(_sessions.Profiles);
        // One that changes nothing withdraws it; a later one is shown again.
        await _status.NotifyOnProfileConfigurationsUpdatedAsync(new() { Profiles = [] }, new() { CaFingerprint = "ca" }, false);
        Assert.Null(_status.GetUserActionFromId(action.Id));
        await _status.NotifyOnProfileConfigurationsUpdatedAsync(config, new() { CaFingerprint = "ca" }, false);
        action = Assert.IsType<ProfileConfigurationUpdateAction>(_status.GetUserActionFromId(action.Id));
        action.Submit();
        // Submitting applies it: A plus Admin, the action withdrawn, and the collective's
        // fingerprint listed as controlling profiles.
        Until(() => _sessions.Profiles.Count == 2 && _status.GetUserActionFromId(action.Id) == null);
        Assert.Equal(["ca"], _status.ProfilesControlledByAdminCollectives);
    }

    [Fact]
    public void RememberMeSurvivesARestart()
    {
        var a = Add("A");
        _status.SwitchProfile(a.Id);
        SignIn(rememberMe: true);
        Until(() => _status.ConnectionStatus == Connected);
        _status.Logout(false);

        // A fresh caller on the same folder with new AppSettings; it connects without a SignIn
        // because remember-me kept the credentials in storage.
        Caller(_folder, false, out var restarted, new AppSettings()); // the caller's objects made anew on the same storage
        restarted.SetAutoStart(true);
        restarted.SwitchProfile(a.Id);
        try
        {
            Until(() => restarted.ConnectionStatus == Connected);
        }
        finally
        {
            restarted.Logout(false);
        }
    }

    [Fact]
    public void ApprovedPushOnBoardingConnects()
    {
        _status.SwitchProfile(Add("A").Id);
        SignIn("push");
        // The push user is on-boarded to OTP; the wait ends once the action is waiting for a push
        // approval.
        Until(() => _status.GetPendingConsumerActions().OfType<OnBoardingOtpAction>().Any(a => a.WaitingPush));
        // ApprovePush is retried until it returns true.
        Until(() => _hosts.Controller.Server.Otp.ApprovePush("push"));
        Until(() => _status.ConnectionStatus == Connected);
        _status.Logout(false);
        Assert.Equal(Idle, _status.ConnectionStatus);
    }

    [Fact]
    public async Task SitesTheDriverCannotReachAreSentThroughTheOthers()
    {
        Connect(Add("A"));
        await _hosts.Driver.SetGatewayDownAsync("site-b", true);
        try
        {
            _hosts.Driver.DropClient(); // the session links again and logs its gateways in; site-b's fails
            // The site-a gateway is told that site-b is unreachable, so site-b traffic is sent
            // through it.
            Until(() => _hosts.Driver.Gateway("site-a").UnreachableSites?.SequenceEqual(["site-b"]) == true);
        }
        finally
        {
            await _hosts.Driver.SetGatewayDownAsync("site-b", false);
        }
    }

    [Fact]
    public void LoginNoticesReachTheUser()
    {
        // These are the shared controller's settings, so the finally block puts them back.
        var settings = _hosts.Controller.Settings;
        settings.MessageOfTheDay = "Welcome";
        settings.FindUser("alice").PasswordExpires = DateTime.UtcNow.AddDays(3);
        var fullscreen = false;
        // The flag is ORed on every update because the message of the day may leave the pending
        // list before the test looks.
        _status.OnPendingConsumerActionsUpdated += () => fullscreen |= _status.GetPendingConsumerActions().OfType<MessageOfTheDayAction>().Any(a => a.ShowFullscreen);
        try
        {
            Connect(Add("A"));
            Until(() => _status.GetPendingConsumerActions().OfType<PasswordExpirationAction>().Any());
            Assert.True(fullscreen);
        }
        finally
        {
            settings.MessageOfTheDay = null;
            settings.FindUser("alice").PasswordExpires = null;
        }
    }

    [Fact]
    public void FailOverInGroup_AndQueries()
    {
        // P1 in group g cannot be reached, so selecting it fails over to P2.
        var dead = Add("P1", DeadUrl(), "g");
        var live = Add("P2", group: "g");
        _status.SwitchProfile(dead.Id);
        Until(() => Current?.Profile == live && Current.ConnectionStatus == LoggingIn);
        Assert.True(_status.IsSessionFallback() && _status.IsProfileGroup && _status.ProfileSelectionOngoing);
        Assert.NotEqual(DateTimeOffset.MinValue, _status.GetFirstUnavailableAtAtInGroup());

        _status.AbortProfileSelection();
        // Aborting stops the login, but the selection is still ongoing.
        Assert.Equal((Idle, true), (_status.ConnectionStatus, _status.ProfileSelectionOngoing));
        Connect(live); // the selection ends
        Assert.Equal(_hosts.Controller.CaFingerprint, _status.CurrentCollective);
        Assert.Empty(_status.GetPendingConsumerActions());

        _status.PortalIntroductionShown();
        Assert.True(_status.SessionDetailsHandler.SessionDetails.PortalBannerShown);
    }
}
