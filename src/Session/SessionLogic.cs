/*
 * Runs one profile's session on a background task that Start creates. LoginAsync drives login
 * handlers until one reports LoggingIn. ConnectAsync then builds the user actions, controller
 * logic, driver link and gateways, and TickAsync repeats until the token is canceled. LogoutAsync
 * cancels that token, disposes the current login handler, awaits the task and only then tears
 * down, so teardown never overlaps a login step or a tick. _lock guards _cancel, _run and
 * _loginHandler; _logoutLock lets one logout run at a time; _tickLock lets SuspendAsync wait out a
 * tick.
 */
using Shared.Base.Stream;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.FIDO2;
using static Shared.Client.App.Connection.ConnectionStatus;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session of one profile. Start signs in through the profile's identity provider in the
/// background, then connects the controller, the VPN driver (at the host and port given) and the
/// gateways of every entitled site, and ticks them every second while not suspended. Logout takes
/// it all down again in reverse order.
/// </summary>
public class SessionLogic : ISessionLogic, ISiteStatusProvider
{
    /// <summary>
    /// The delay between ticks runs with the session's token, so a logout ends the wait at once
    /// instead of after up to a second.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Handed to ControllerLogic; 900 seconds is 15 minutes.
    /// </summary>
    private const int DeviceClaimsUpdateSeconds = 900;

    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly AppSettings _appSettings;
    private readonly DeviceClaimsHandler _deviceClaims;
    private readonly string _driverHost;
    private readonly int _driverPort;
    private readonly ControllerUrl _controllerUrl;
    /// <summary>
    /// Both providers live as long as the session object and are shared by the APIs, the controller
    /// logic and the gateways. TearDown does not replace them, so the CA certificate survives a
    /// logout.
    /// </summary>
    private readonly TokenProvider _tokens = new();
    private readonly ControllerCertificateProvider _certificates = new();
    private readonly ControllerApi _controllerApi;
    private readonly ControllerLoginApi _loginApi;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly LoginHandlerFactory _loginHandlerFactory;
    private readonly Fido2Handler _fido2Handler = new();
    private readonly object _lock = new();
    private readonly SemaphoreSlim _logoutLock = new(1, 1);
    private readonly SemaphoreSlim _tickLock = new(1, 1);

    private CancellationTokenSource _cancel;
    private Task _run;
    private ILoginHandler _loginHandler;
    private ControllerLogic _controllerLogic;
    private VpnDriverCommunication _driver;
    private SiteConfig _siteConfig;
    /// <summary>
    /// Replaced as a whole in ConnectAsync and TearDown, never changed in place, so code
    /// enumerating it sees one consistent list.
    /// </summary>
    private List<(string Site, GatewayLogic Logic)> _gateways = [];
    /// <summary>
    /// Volatile because UI code reads ConnectionStatus and IsSuspended while the run task writes
    /// them.
    /// </summary>
    private volatile ConnectionStatus _status = Idle;
    private volatile bool _suspended;

    public SessionLogic(Profile profile, ISettingsManager settingsManager, ISecureStorage secureStorage, AppSettings appSettings,
        DeviceClaimsHandler deviceClaims, string vpnDriverHost, int vpnDriverPort)
    {
        Profile = profile;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _appSettings = appSettings;
        _deviceClaims = deviceClaims;
        _driverHost = vpnDriverHost;
        _driverPort = vpnDriverPort;
        _controllerUrl = new ControllerUrl(profile.ControllerUrl);
        _controllerApi = new ControllerApi(_controllerUrl, _tokens, _certificates);
        _loginApi = new ControllerLoginApi(_controllerApi, _certificates, secureStorage, _tokens, false);
        // The ActionCenter property initializer has already run before the constructor body, so
        // the factories get a live instance.
        _providerHandlerFactory = new ProviderHandlerFactory(ActionCenter, secureStorage, settingsManager);
        _loginHandlerFactory = new LoginHandlerFactory(_providerHandlerFactory, ActionCenter, appSettings, settingsManager, secureStorage, _loginApi, _fido2Handler);
        _loginApi.OnCollectiveFailoverTriggered += RaiseFailover;
        // The portal banner counts as already shown when the app settings turn the intro message
        // off.
        SessionDetailsHandler.SessionDetails.PortalBannerShown = appSettings.NoIntroMessage;
    }

    public event Action OnConnectionStatusChanged;
    public event Action OnCollectiveFailoverTriggered;

    public Profile Profile { get; }
    public IActionCenter ActionCenter { get; } = new ActionCenter();
    public UserActionLifeCycleLogic UserActionLifeCycleLogic { get; private set; }
    public ControllerDefinedClientSettings ClientSettings => _tokens.AuthorizationData?.ClientSettings;
    public string HelpUrl => ClientSettings?.HelpUrl;
    public SessionDetailsHandler SessionDetailsHandler { get; } = new();
    public ConnectionStatus ConnectionStatus => _status;
    public bool IsSuspended => _suspended;
    bool ISiteStatusProvider.Suspended => _suspended;

    public void Start()
    {
        lock (_lock)
        {
            // _run stays set until a logout has finished its teardown, so a Start during a pending
            // logout does nothing even if the status is already Idle.
            if (_status != Idle || _run != null)
            {
                return;
            }

            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            // The status changes under the lock before the task starts, so a second Start racing
            // this one sees LoggingIn and returns.
            _status = LoggingIn;
            _run = Task.Run(() => RunAsync(token));
        }

        Log.Info($"Session of {Profile} started.");
        RaiseStatusChanged();
    }

    public async Task LogoutAsync(bool clearCredentials)
    {
        await _logoutLock.WaitAsync();
        try
        {
            Task run;
            ILoginHandler handler;
            lock (_lock)
            {
                // The cancel happens under the same lock that Use takes, so either this read sees
                // the newest login handler or Use sees the cancellation and disposes it itself.
                _cancel?.Cancel();
                run = _run;
                handler = _loginHandler;
            }

            // By LoginState, a disposed handler answers Setup, which LoginAsync's default branch
            // turns into null, so the run task can end.
            handler?.Dispose();
            if (run != null)
            {
                // RunAsync catches every exception and only schedules its own logout before
                // returning, so this await neither throws nor waits on itself.
                await run;
            }

            // The run task has finished here, so no tick is still using the gateways, driver or
            // controller logic being disposed.
            TearDown(clearCredentials);
            lock (_lock)
            {
                // Cleared only after teardown, so Start cannot begin a new run over half-removed
                // state.
                _run = null;
            }

            SetStatus(Idle);
        }
        finally
        {
            _logoutLock.Release();
        }
    }

    /// <summary>Stops the ticks; returns once a tick under way has finished.</summary>
    public async Task SuspendAsync()
    {
        _suspended = true;
        await _tickLock.WaitAsync();
        // The flag is set before the wait, so any tick that takes the lock afterwards returns at
        // once.
        _tickLock.Release();
    }

    public void Resume()
    {
        _suspended = false;
        // The retry timer is reset on resume; the controller logic is null before ConnectAsync and
        // after teardown, hence the null check.
        _controllerLogic?.ResetRetryTimer();
    }

    public void LogExtraInfo(string systemTempDir)
    {
        var lines = new List<string> { $"Profile: {Profile}", $"Status: {ConnectionStatus}", $"Suspended: {IsSuspended}" };
        lines.AddRange(_gateways.Select(g => $"Gateway {g.Site}/{g.Logic.GatewayName}: {(g.Logic.IsConnected ? "connected" : "not connected")}"));
        // Overwrites any session.txt already in the folder.
        File.WriteAllLines(Path.Combine(systemTempDir, "session.txt"), lines);
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            var loginData = await LoginAsync(token);
            // A logout during login cancels the token, and this check stops a canceled login from
            // connecting.
            token.ThrowIfCancellationRequested();
            if (loginData != null)
            {
                await ConnectAsync(loginData);
                // The loop only ends through cancellation in Task.Delay or an exception, both
                // caught below.
                while (true)
                {
                    await TickAsync();
                    await Task.Delay(TickInterval, token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancel means a logout is already waiting for this task, so no second logout is
            // scheduled.
            return;
        }
        catch (Exception e)
        {
            Log.Error($"Session of {Profile} stopped: {e.Message}");
            SessionDetailsHandler.Update(details => details.ErrorMessage = e.Message);
            // Only an IOErrorMessageException triggers fail-over; other errors just record their
            // message for the web UI.
            if (e is IOErrorMessageException)
            {
                RaiseFailover();
            }
        }

        // Ended on its own (an error, or the login ended): back to idle, apart from this task that logout waits for.
        _ = Task.Run(() => LogoutAsync(false));
    }

    /// <summary>
    /// The first connect and the login handlers, as far as a login; null when the login was ended.
    /// </summary>
    private async Task<LoginData> LoginAsync(CancellationToken token)
    {
        SessionDetailsHandler.Update(details => details.ErrorMessage = null);
        _loginApi.InitializeController(_controllerUrl, Profile.CaFingerprint, Profile.IdentityProviderName, null, out var provider, out var newCertificate, out _);
        // Trust the CA whose fingerprint was just checked from now on (a login after logout reuses it).
        _certificates.CaCertificate ??= newCertificate;
        _appSettings.Setup.RestoreIdentityProvider(provider);
        if (provider is CredentialProvider credentials && _secureStorage.HasCredentials(Profile.Id))
        {
            // Credentials are stored only with remember-me on, which the kept choices lose on a restart.
            credentials.RememberMe = true;
        }

        // Stored on the profile so TearDown can discard this provider's token when credentials are
        // cleared.
        Profile.IdentityProvider = provider;
        var loginData = new LoginData(_controllerUrl, provider);

        // Registered through Use so LogoutAsync can reach and dispose it.
        var handler = Use(_loginHandlerFactory.CreateFromProvider(loginData), token);
        bool done;
        LoginHandlerResult result;
        try
        {
            (done, result) = await handler.AutoLoginAsync(_appSettings.AutoStart);
        }
        catch (ErrorMessageException e)
        {
            // A failed auto login becomes a Login result carrying the error, which the StartAsync
            // call below passes on to the form.
            done = false;
            result = new LoginHandlerResult(LoginState.Login, e.ErrorMessage);
        }

        // Example: AutoLoginAsync returning (false, null) starts the handler with no error. A done
        // result, or one waiting for processing, goes straight into the loop.
        if (!done && result?.LoginState != LoginState.NeedsProcessing)
        {
            result = await Next(handler.StartAsync(result?.ErrorMessage));
        }

        // Each branch that changes handler disposes the old one before Use registers the next.
        while (!token.IsCancellationRequested)
        {
            switch (result.LoginState)
            {
                case LoginState.NeedsProcessing:
                    result = await Next(handler.ProcessAsync());
                    break;
                case LoginState.LoggingIn:
                    handler.Dispose();
                    return loginData;
                // The on-boarding handler gets the same loginData, which holds the OTP seed and
                // message gathered in the previous step.
                case LoginState.OnBoardingOtp:
                    handler.Dispose();
                    handler = Use(_loginHandlerFactory.CreateOnBoardingOtpLoginHandler(loginData), token);
                    result = await Next(handler.StartAsync());
                    break;
                // A fresh provider handler replaces the old one, and the error from the last step
                // is passed to its form.
                case LoginState.Login:
                    handler.Dispose();
                    handler = Use(_loginHandlerFactory.CreateFromProvider(loginData), token);
                    result = await Next(handler.StartAsync(result.ErrorMessage));
                    break;
                // Setup, or any other state, ends the login; RunAsync then schedules a logout.
                default:
                    return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Goes on off the thread that completed the handler's result (a UI's Submit, or a push task
    /// that ends in RequireProcessing, must not run the login).
    /// </summary>
    private static async Task<LoginHandlerResult> Next(Task<LoginHandlerResult> result)
    {
        var next = await result;
        // RunAsync runs under Task.Run with no synchronization context, so the yield resumes on
        // the thread pool.
        await Task.Yield();
        return next;
    }

    private ILoginHandler Use(ILoginHandler handler, CancellationToken token)
    {
        lock (_lock)
        {
            _loginHandler = handler;
        }

        // Covers a logout that canceled after reading the previous handler: that logout will not
        // see this one, so it is disposed here.
        if (token.IsCancellationRequested)
        {
            handler.Dispose();
        }

        return handler;
    }

    private async Task ConnectAsync(LoginData loginData)
    {
        SetStatus(Connecting);
        // Made after the login, so the login's own events (a fullscreen message of the day) come first.
        UserActionLifeCycleLogic = new UserActionLifeCycleLogic(loginData.IdentityProvider, ActionCenter, _controllerApi, _deviceClaims,
            _providerHandlerFactory, _fido2Handler, _tokens, _settingsManager, _controllerUrl);
        var userActions = UserActionLifeCycleLogic;
        // The consumables gathered during login are handed over before the controller logic is
        // created.
        await userActions.ConsumeAsync(loginData.Consumables);
        _controllerLogic = new ControllerLogic(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, userActions,
            _tokens, _certificates, this, DeviceClaimsUpdateSeconds);
        _controllerLogic.OnLogout += HandleControllerLogout;
        _controllerLogic.OnCollectiveFailoverTriggered += RaiseFailover;

        var data = _tokens.AuthorizationData;
        // One Site per distinct SiteId among the entitlement tokens, named by its id, with the
        // gateways whose Site matches. Example: tokens for sites A, A and B give two sites.
        // data.Gateways is only read when tokens exist, so data is not null there.
        _siteConfig = new SiteConfig
        {
            Sites = (data?.Tokens ?? []).Select(t => t.SiteId).Distinct().Select(site => new Site
            {
                Id = site,
                Name = site,
                Gateways = data.Gateways.Where(g => g.Site == site).Select(g => new Gateway.Types.Gateway(g.Id, g.Address, g.Protocol, g.Weight)).ToList(),
            }).ToList()
        };
        // The link is not opened here; the first tick's KeepDriverInSync connects it and sends the
        // site configuration.
        _driver = new VpnDriverCommunication(new TcpTextCommunicationFactory(_driverHost, _driverPort));
        _driver.OnSiteStatusChanged += HandleSiteStatusChanged;
        // One GatewayLogic per gateway of every site, named site/gateway, each with its own
        // control channel factory over the shared driver and its own retry timers.
        _gateways = _siteConfig.Sites.SelectMany(site => site.Gateways.Select(gateway => (site.Id, new GatewayLogic(site.Id, gateway.Id,
            $"{site.Id}/{gateway.Id}", new ControlChannelFactory(_driver, site.Id, userActions), _tokens, _deviceClaims,
            new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive), new RetryTimer(0, RetryTimer.Behavior.Normal))))).ToList();
        Log.Info($"Connecting {_gateways.Count} gateway(s) of {_siteConfig.Sites.Count} site(s).");
    }

    /// <summary>Hands every gateway the sites the driver cannot reach, to send with its tokens.</summary>
    private void HandleSiteStatusChanged(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
    {
        // Every gateway gets the same list of site ids whose status is not Reachable.
        var unreachable = sites.Where(site => !site.Value.Reachable).Select(site => site.Key).ToList();
        foreach (var (_, gateway) in _gateways)
        {
            gateway.NotifySitesUnreachableUpdated(unreachable);
        }
    }

    private async Task TickAsync()
    {
        await _tickLock.WaitAsync();
        try
        {
            if (_suspended)
            {
                // A suspended tick skips everything, including the status update.
                return;
            }

            var now = Time.Now;
            // Order in each tick: controller, driver, gateways, user actions, then the status,
            // computed from the state they leave.
            await _controllerLogic.ProcessAsync(now);
            KeepDriverInSync();
            foreach (var (_, gateway) in _gateways)
            {
                gateway.Process(now);
            }

            await UserActionLifeCycleLogic.ProcessAsync();
            // With no gateways, All is true, so the driver alone decides between Connected and
            // Connecting.
            SetStatus(_driver.IsLinked && !_driver.OutOfSync && _gateways.All(g => g.Logic.IsConnected) ? Connected : Connecting);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"The controller of {Profile} no longer accepts this client: {e.Message}");
            SessionDetailsHandler.Update(details => details.ErrorMessage = e.Message);
            RaiseFailover();
            // The tick runs inside the task LogoutAsync awaits, so the logout is started apart
            // rather than awaited here.
            _ = Task.Run(() => LogoutAsync(false));
        }
        catch (Exception e)
        {
            // Any other failure is only logged; the next tick tries again a second later.
            Log.Error($"Session tick failed: {e.Message}");
        }
        finally
        {
            _tickLock.Release();
        }
    }

    /// <summary>Links the driver again after a drop, and sends the site configuration until it confirms it.</summary>
    private void KeepDriverInSync()
    {
        if (!_driver.IsLinked)
        {
            try
            {
                _driver.Connect();
            }
            catch (IOException e)
            {
                Log.Warn($"The VPN driver at {_driverHost}:{_driverPort} cannot be reached: {e.Message}");
                // The rest of the tick still runs; the status stays Connecting because the driver
                // is not linked.
                return;
            }
        }

        if (_driver.OutOfSync)
        {
            _driver.SynchronizeSiteConfig(_siteConfig);
        }
    }

    private void TearDown(bool clearCredentials)
    {
        // Teardown runs user actions, gateways, driver, controller logic and login API in that
        // order.
        UserActionLifeCycleLogic?.Dispose();
        foreach (var (_, gateway) in _gateways)
        {
            gateway.Dispose();
        }

        if (_driver != null)
        {
            try
            {
                if (_driver.IsLinked)
                {
                    // UnDeploy is only attempted on a live link; an IOException from it is logged
                    // and the driver is still disposed.
                    _driver.UnDeploy();
                }
            }
            catch (IOException e)
            {
                Log.Warn($"The VPN driver did not undeploy: {e.Message}");
            }

            _driver.Dispose();
        }

        _controllerLogic?.Dispose();
        _loginApi.CleanUp();
        if (clearCredentials)
        {
            // The stored credentials and the provider's token go only when the logout asked for
            // it.
            _secureStorage.RemoveCredentials(Profile.Id);
            Profile.IdentityProvider?.DiscardToken(true);
        }

        // Pending consumer actions are removed so none left by this session stay in the action
        // center.
        foreach (var action in ActionCenter.GetPendingConsumerActions())
        {
            ActionCenter.RemoveRequest(action);
        }

        // The per-connection objects are dropped so the next Start builds them afresh; _tokens and
        // _certificates are kept.
        _gateways = [];
        _driver = null;
        _controllerLogic = null;
        _loginHandler = null;
        UserActionLifeCycleLogic = null;
    }

    private void HandleControllerLogout(bool clearCredentials, ErrorMessage errorMessage)
    {
        Log.Info($"The controller logic logs the session of {Profile} out: {errorMessage}");
        SessionDetailsHandler.Update(details => details.ErrorMessage = errorMessage?.Message);
        // This may be raised during a tick inside the task LogoutAsync awaits, so the logout
        // starts on its own task.
        _ = Task.Run(() => LogoutAsync(clearCredentials));
    }

    private void RaiseFailover() => OnCollectiveFailoverTriggered?.Invoke();

    private void SetStatus(ConnectionStatus status)
    {
        // Repeated values, such as Connecting on every tick, raise no event.
        if (_status == status)
        {
            return;
        }

        _status = status;
        Log.Info($"Session of {Profile}: {status}");
        RaiseStatusChanged();
    }

    private void RaiseStatusChanged()
    {
        // The action center gets the current state before the session's own listeners run.
        ActionCenter.SendCurrentState();
        OnConnectionStatusChanged?.Invoke();
    }
}
