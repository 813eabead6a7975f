/*
 * Runs SAML and OIDC logins end to end against a ControllerStandIn whose SignInUser decides which
 * user the external sign-in yields. The nested Session builds the login handler through
 * ControllerClient.Handlers and records every link the ActionCenter sends. When OpenLinks is set,
 * it also requests each link with an HttpClient acting as the browser. A test starts the handler,
 * submits the pending ExternalLoginAction and calls ProcessAsync while the result says
 * NeedsProcessing. It then checks the final LoginState, the claims token's subject and the links
 * seen.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Utility.Json;
using Xunit;

namespace Shared.Client.Logic.Tests;

/// <summary>OIDC and SAML: the test plays the session and the UI, whose browser opens the links.</summary>
public class ExternalLoginTests : IAsyncLifetime
{
    public static readonly TheoryData<string> Providers = new() { "saml-idp", "oidc-idp" };
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A fresh folder is used per test instance for the SecureStorage, and it is deleted with its
    /// contents in DisposeAsync.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "external-login-" + Guid.NewGuid());
    private ControllerStandIn _s;
    private SecureStorage _storage;

    public async Task InitializeAsync()
    {
        _storage = new SecureStorage(_folder);
        _s = await ControllerStandIn.StartAsync(s =>
        {
            s.Users.AddRange([ControllerStandIn.User("bob", "site-b"), ControllerStandIn.User("otp-user")]);
            (s.Users[^1].Otp, s.Users[^1].TotpSecret) = ("Secret", "JBFHX9CSUMMI2IFV");
            // Sets the user the external sign-in yields. Tests change it to switch users, or set
            // it to null so that no token is issued.
            s.SignInUser = "alice";
            s.Providers.Add(new() { Name = "saml-idp", Type = "saml" });
            s.Providers.Add(new() { Name = "oidc-idp", Type = "oidc", ClientId = "vpn-client", Scope = "openid profile" });
        });
    }

    public async Task DisposeAsync()
    {
        await _s.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Each case names a part the link must contain: the SAML RelayState or the OIDC PKCE challenge
    /// method.
    /// </summary>
    [Theory, InlineData("saml-idp", "RelayState="), InlineData("oidc-idp", "code_challenge_method=S256")]
    public async Task SignInThroughTheLinkLogsTheConfiguredUserIn(string provider, string inLink)
    {
        var s = new Session(_s, provider, _storage);
        Assert.Equal(LoginState.LoggingIn, await s.LoginAsync());
        Assert.Equal("alice", User(s.Tokens.ClaimsToken));
        Assert.Contains(inLink, Assert.Single(s.Links));
    }

    [Fact]
    public async Task OidcStoredRefreshTokenNeedsNoLinkUntilTheUserSwitches()
    {
        await new Session(_s, "oidc-idp", _storage).LoginAsync();
        // The second session uses the refresh token the first one stored, so it logs in without
        // sending any link.
        var again = new Session(_s, "oidc-idp", _storage);
        Assert.Equal(LoginState.LoggingIn, await again.LoginAsync());
        Assert.Equal(("alice", 0), (User(again.Tokens.ClaimsToken), again.Links.Count));

        _s.Settings.SignInUser = "bob";
        var other = new Session(_s, "oidc-idp", _storage);
        // SwitchUser on the action bypasses the stored token. The link asks for a fresh sign-in
        // with prompt=login, and the stored token is replaced by bob's.
        Assert.Equal(LoginState.LoggingIn, await other.LoginAsync(action => action.SwitchUser = true));
        Assert.Equal("bob", User(other.Tokens.ClaimsToken));
        Assert.Contains("prompt=login", Assert.Single(other.Links));
        Assert.Equal("bob", OidcRefreshToken.CreateFromJson(_storage.FetchOidcRefreshToken("oidc-idp")).Username);
    }

    [Fact]
    public async Task OidcRenewalRedeemsTheRefreshTokenAndFallsBackToTheLink()
    {
        var s = new Session(_s, "oidc-idp", _storage);
        await s.LoginAsync();
        var oidc = (OidcProvider)s.Data.IdentityProvider;
        var (idToken, calls) = (oidc.IdToken, 0);
        oidc.DiscardToken(); // the claims token needs renewing
        var renewal = (OidcHandler)new ProviderHandlerFactory(s.Actions, _storage).CreateProviderHandler(oidc, true);
        // With a valid refresh token, RenewToken succeeds, calls the callback once and sends no
        // new link. It also gets a new ID token for the same user.
        Assert.True(renewal.AutoAuth && renewal.RenewToken(() => calls++));
        Assert.Equal((1, 1, "alice"), (calls, s.Links.Count, oidc.Username));
        Assert.NotEqual(idToken, oidc.IdToken);

        (oidc.RefreshToken, s.OpenLinks) = ("not-issued", false);
        Assert.False(renewal.RenewToken(() => calls++));
        Assert.Equal((2, null), (s.Links.Count, _storage.FetchOidcRefreshToken("oidc-idp")));
        renewal.CleanUp();
    }

    [Fact]
    public async Task OidcRefusedRefreshTokenIsDroppedFromStorage()
    {
        // A stored refresh token that the server refuses makes the login show an error, and the
        // stored token is deleted.
        _storage.StoreOidcRefreshToken("oidc-idp", Serializer.ToJson(new OidcRefreshToken { Username = "alice", RefreshToken = "not-issued" }));
        var s = new Session(_s, "oidc-idp", _storage) { OpenLinks = false };
        var run = s.LoginAsync();
        await Until(() => s.Action?.ErrorMessage != null);
        Assert.Null(_storage.FetchOidcRefreshToken("oidc-idp"));
        // Disposing the handler ends the waiting login, so run can complete.
        s.Handler.Dispose();
        await run;
    }

    [Theory, MemberData(nameof(Providers))]
    public async Task RetrySendsTheWaitingLinkAgain(string provider)
    {
        var s = new Session(_s, provider, _storage) { OpenLinks = false };
        // Start submits the action. Links are only recorded here, so the login keeps waiting on
        // the link.
        await s.Start();
        var processing = s.Handler.ProcessAsync();
        await Until(() => s.Links.Count == 1);
        while (s.Links.Count < 2) // OIDC holds retries back for a second after the link
        {
            // Each round submits again, finishes the pending ProcessAsync and starts a new one. It
            // then waits up to 200 ms for a second link, and repeats until the handler sends one.
            s.Action.Submit();
            await processing.WaitAsync(Timeout);
            processing = s.Handler.ProcessAsync();
            await Task.WhenAny(Until(() => s.Links.Count == 2), Task.Delay(200));
        }

        // The retry sends the same link. Opening it lets the ProcessAsync that is still running
        // finish the login.
        Assert.Equal(s.Links[0], s.Links[1]);
        (await s.Browser.GetAsync(s.Links[1])).EnsureSuccessStatusCode();
        Assert.Equal(LoginState.LoggingIn, await s.LoginAsync(pending: processing));
    }

    [Theory, MemberData(nameof(Providers))]
    public async Task SignInWithoutTokenShowsAnErrorAndWaits(string provider)
    {
        // Without a sign-in user, the login gets no token. The action shows
        // PleaseContactYourAdministrator and is not in progress, and the login waits until the
        // handler is disposed, ending in Setup.
        _s.Settings.SignInUser = null;
        var s = new Session(_s, provider, _storage);
        var run = s.LoginAsync();
        await Until(() => s.Action?.ErrorMessage != null);
        Assert.Equal((DisplayMessages.PleaseContactYourAdministrator, false), (s.Action.ErrorMessage.Message, s.Action.LoginInProgress));
        Assert.Null(s.Tokens.ClaimsToken);
        s.Handler.Dispose();
        Assert.Equal(LoginState.Setup, await run);
    }

    [Theory, MemberData(nameof(Providers))]
    public async Task UserWithSecondFactorGoesOnBoarding(string provider)
    {
        _s.Settings.SignInUser = "otp-user";
        var s = new Session(_s, provider, _storage);
        Assert.Equal(LoginState.OnBoardingOtp, await s.LoginAsync());
        Assert.Equal("JBFHX9CSUMMI2IFV", Assert.IsType<SecretOtp>(s.Data.OnBoardingOtpSeed).Secret);
    }

    /// <summary>
    /// Reads the sub claim from the claims token through the server's token reader; the result is
    /// null when Read returns null.
    /// </summary>
    private string User(ClaimsToken token) => _s.Server.Tokens.Read(token.Token)?.GetProperty("sub").GetString();

    private static Task Until(Func<bool> condition) => DriverStandIn.UntilAsync(condition);

    /// <summary>A session's login as SessionLogic joins it, and the UI with its browser.</summary>
    private sealed class Session
    {
        /// <summary>
        /// Receives the ExternalLoginAction and the SAML and web links the handler sends.
        /// </summary>
        public readonly ActionCenter Actions = new();
        public readonly TokenProvider Tokens;
        public readonly List<string> Links = [];
        public readonly HttpClient Browser = new(); // follows the redirects to the loopback callback
        public readonly LoginData Data;
        public readonly ILoginHandler Handler;
        public bool OpenLinks = true;

        public Session(ControllerStandIn controller, string provider, SecureStorage storage)
        {
            var client = new ControllerClient(controller.Url, storage);
            client.Connect(controller.CaFingerprint, provider);
            Actions.OnSendSamlLink += (link, _) => Open(link);
            Actions.OnSendWeblink += Open;
            Tokens = client.Tokens;
            Data = client.Data;
            Handler = client.Handlers(Actions, new AppSettings(), new SettingsManager(storage), storage).CreateFromProvider(Data);
        }

        /// <summary>
        /// Null while no ExternalLoginAction is pending; SingleOrDefault throws if more than one is
        /// pending.
        /// </summary>
        public ExternalLoginAction Action => Actions.GetPendingConsumerActions().OfType<ExternalLoginAction>().SingleOrDefault();

        public Task<LoginHandlerResult> Start(Action<ExternalLoginAction> fill = null)
        {
            // StartAsync runs before the action is read, and fill can change the action before
            // Submit.
            var pending = Handler.StartAsync();
            fill?.Invoke(Action);
            Action.Submit();
            return pending;
        }

        /// <summary>Processes until the login ends.</summary>
        public async Task<LoginState> LoginAsync(Action<ExternalLoginAction> fill = null, Task<LoginHandlerResult> pending = null)
        {
            // Each wait is capped at ten seconds, so a hanging login fails the test with a
            // timeout.
            var result = await (pending ?? Start(fill)).WaitAsync(Timeout);
            while (result.LoginState == LoginState.NeedsProcessing) result = await Handler.ProcessAsync().WaitAsync(Timeout);
            return result.LoginState;
        }

        private void Open(string link)
        {
            lock (Links) Links.Add(link);
            // Links are always recorded; when OpenLinks is false, the test opens them itself. The
            // GET is not awaited.
            if (OpenLinks) _ = Browser.GetAsync(link);
        }
    }
}
