/*
 * Drives the login handlers the way a session does, against a ControllerStandIn. The controller
 * has four users, each with a different second factor, plus a card issuer and certificate, SAML
 * and OIDC providers. Caller holds one client's storage, settings and action center. Tests follow
 * a fixed order: Connect to build the handler for a provider, Start to begin it and get its single
 * pending action, Answer as often as the form is asked again, then EndAsync to process until the
 * state leaves NeedsProcessing. SmartCardReader.Current and Fido2Authenticator.Current are static,
 * so tests that change them restore them in finally blocks.
 */
using System.Text;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.Extensions;
using Shared.Service.Exceptions;
using Stubs.Controller;
using Stubs.Devices;
using Xunit;

namespace Shared.Client.Logic.Tests;

public class LoginTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a unique folder, so stored credentials and settings do not carry
    /// over between tests. Dispose deletes it afterwards.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "login-tests-" + Guid.NewGuid());

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    private static void WaitFor(Func<bool> condition) => DriverStandIn.Until(condition);

    // The login handlers driven as the session drives them, against the controller stand-in.

    private static Task<ControllerStandIn> StartAsync() => ControllerStandIn.StartAsync(s =>
    {
        // All four users share the password and the site. Only Otp decides the second factor, and
        // the RADIUS test expects the two RadiusCodes in turn.
        s.Users.AddRange(new[] { ("totp", "Secret"), ("radius", "RadiusChallenge"), ("push", "Push"), ("fido", "Fido2") }.Select(user => new ControllerUser
            { Name = user.Item1, Password = "secret", Sites = ["site-a"], Otp = user.Item2, TotpSecret = "JBFHX9CSUMMI2IFV", RadiusCodes = ["111111", "222222"] }));
        s.CardIssuers.Add(SmartCardReader.Issuer());
        // The certs provider gives certificates from issuer Card CA priority 1, which the sorting
        // test depends on.
        s.Providers.AddRange([new() { Name = "certs", Type = "certificate", CertificatePriorities = [new() { Priority = 1, Issuer = "Card CA" }] },
            new() { Name = "idp", Type = "saml" }, new() { Name = "oidc", Type = "oidc" }]);
    });

    private static SecureBytes Secret(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Returns fixed credentials, used to answer an action from configuration instead of from the
    /// user.
    /// </summary>
    private sealed class Config(Credentials credentials) : IConfiguratorManager { public Credentials GetCredentials() => credentials; }

    // The caller's objects; Connect: a session's first connect (verified CA kept) and login handler.
    private sealed class Caller(string folder, bool service = false, bool web = false)
    {
        /// <summary>
        /// Storage lives in the given folder. A second Caller on the same folder therefore sees the
        /// credentials the first one stored.
        /// </summary>
        public readonly SecureStorage Storage = new(folder);
        public readonly AppSettings App = new();
        public readonly ActionCenter Actions = new();
        /// <summary>
        /// Created on first use from the service and web flags. Its profile p1 is the key the tests
        /// store and fetch credentials under.
        /// </summary>
        public SettingsManager Settings => _settings ??= new(Storage, service, web) { Profile = "p1" };
        public LoginHandlerFactory Factory;
        public LoginData Data;
        private SettingsManager _settings;
        private ILoginHandler _handler;
        private Task<LoginHandlerResult> _next;

        public ILoginHandler Connect(ControllerStandIn s, string providerName)
        {
            // Connects with the controller's CA fingerprint, then restores the client's identity
            // provider into the app setup before the factory is built. The factory then picks the
            // handler type from the login data.
            var client = new ControllerClient(s.Url, Storage);
            client.Connect(s.CaFingerprint, providerName);
            App.Setup.RestoreIdentityProvider(client.Provider);
            Data = client.Data;
            Factory = client.Handlers(Actions, App, Settings, Storage);
            return Factory.CreateFromProvider(Data);
        }

        // The session starts the handler: the action it asks for.
        public T Start<T>(ILoginHandler handler)
        {
            (_handler, _next) = (handler, handler.StartAsync());
            // StartAsync is left running in _next. Single demands exactly one pending action of
            // type T right after it is called.
            return Actions.GetPendingConsumerActions().OfType<T>().Single();
        }

        // The user fills and submits the action, the session processes it; true: asked again.
        public bool Answer<T>(T action, Action<T> fill) where T : LoginAction
        {
            fill(action);
            action.Submit();
            // The previous step must have ended in NeedsProcessing within ten seconds.
            // ProcessAsync runs on the thread pool so the test can watch whether it finishes or
            // asks again by clearing Authenticating.
            Assert.True(_next.Wait(10_000) && _next.Result.LoginState == LoginState.NeedsProcessing);
            _next = Task.Run(_handler.ProcessAsync);
            WaitFor(() => _next.IsCompleted || !action.Authenticating);
            // True means processing is still running after the action stopped authenticating,
            // which is how the form is asked again. False means the handler finished with this
            // answer.
            return !_next.IsCompleted;
        }

        // The session's loop: ProcessAsync while NeedsProcessing; the state it ends in.
        public async Task<LoginState> EndAsync()
        {
            // Recurses through ProcessAsync while the result is NeedsProcessing. It returns the
            // first other state, such as LoggingIn or Login.
            var result = await _next.WaitAsync(TimeSpan.FromSeconds(10));
            _next = result.LoginState == LoginState.NeedsProcessing ? _handler.ProcessAsync() : null;
            return _next == null ? result.LoginState : await EndAsync();
        }

        // Credentials login of a user with a second factor, then the on-boarding action.
        public async Task<OnBoardingOtpAction> OnBoardAsync(ControllerStandIn s, string user)
        {
            // For these users a credentials login ends in OnBoardingOtp. The on-boarding handler
            // is then built from the same login data.
            Answer(Start<CredentialsLoginAction>(Connect(s, "local")), f => (f.Username, f.Password) = (user, Secret("secret")));
            Assert.Equal(LoginState.OnBoardingOtp, await EndAsync());
            return Start<OnBoardingOtpAction>(Factory.CreateOnBoardingOtpLoginHandler(Data));
        }
    }

    [Fact]
    public async Task FactoryPicksTheHandlerOfProviderAndSeed()
    {
        await using var s = await StartAsync();
        var c = new Caller(_folder);
        // One handler type per provider type: credentials for local, certificate for certs, SAML
        // for idp and OIDC for oidc.
        Assert.Equal([typeof(ConnectCredentialsLoginHandler), typeof(ConnectCertificateLoginHandler), typeof(ConnectSamlLoginHandler), typeof(ConnectOidcLoginHandler)],
            new[] { "local", "certs", "idp", "oidc" }.Select(name => c.Connect(s, name).GetType()));
        var onBoarding = new List<Type>();
        // Push and FIDO2 seeds get their own handlers. A RADIUS seed and a null seed both get the
        // plain OnboardingOtpLoginHandler.
        foreach (var seed in new IOtpSeed[] { new PushOtp(false, 60), new FIDO2Otp("x", true), new RadiusChallenge("m", "s", 60, "numeric"), null })
        {
            c.Data.OnBoardingOtpSeed = seed;
            onBoarding.Add(c.Factory.CreateOnBoardingOtpLoginHandler(c.Data).GetType());
        }

        Assert.Equal([typeof(OnboardingOtpPushLoginHandler), typeof(OnboardingOtpFido2LoginHandler), typeof(OnboardingOtpLoginHandler), typeof(OnboardingOtpLoginHandler)],
            onBoarding);
    }

    [Fact]
    public async Task RememberedCredentialsLogInAutomatically()
    {
        await using var s = await StartAsync();
        var c = new Caller(_folder);
        var handler = c.Connect(s, "local");
        // Nothing is stored yet, so auto-login does not happen. After a login with RememberMe, a
        // fresh Connect logs in by itself with alice's stored credentials.
        Assert.False((await handler.AutoLoginAsync(true)).Item1);
        c.Answer(c.Start<CredentialsLoginAction>(handler), f => (f.Username, f.Password, f.RememberMe) = ("alice", Secret("secret"), true));
        Assert.Equal(LoginState.LoggingIn, await c.EndAsync());

        var (done, result) = await c.Connect(s, "local").AutoLoginAsync(true);
        Assert.Equal((true, LoginState.LoggingIn, "alice"), (done, result.LoginState, c.Storage.FetchCredentials("p1").Username));
    }

    [Fact]
    public async Task Credentials_AutoLoginEmptyFieldsAndKeepMeSignedIn()
    {
        await using var s = await StartAsync();
        var c = new Caller(_folder);
        c.Storage.StoreCredentials(new Credentials("alice", Secret("secret")), "p1");
        // A web caller on the same folder does auto-login with false. A service caller with its
        // own empty folder tries and fails with the wrong-credentials message.
        Assert.False((await c.Connect(s, "local").AutoLoginAsync(true)).Item1); // stored, but not remembered
        Assert.True((await new Caller(_folder, web: true).Connect(s, "local").AutoLoginAsync(false)).Item1);
        var (done, result) = await new Caller(Path.Combine(_folder, "service"), service: true).Connect(s, "local").AutoLoginAsync(false);
        Assert.Equal((false, "The user name or password is not correct."), (done, result.ErrorMessage.Message));

        var form = c.Start<CredentialsLoginAction>(c.Connect(s, "local"));
        // First an empty user name, then an empty password. Each submit asks the form again, and
        // the second shows the wrong-credentials message.
        Assert.True(c.Answer(form, f => f.Username = ""));
        Assert.True(c.Answer(form, f => (f.Username, f.Password) = ("alice", SecureBytes.Empty)));
        Assert.Equal("The user name or password is not correct.", form.ErrorMessage.Message);
        // With KeepMeSignedIn disabled on the controller, the login succeeds but p1 ends with no
        // stored credentials, not even those stored at the start.
        s.Settings.KeepMeSignedIn = Toggle.Disabled;
        c.Answer(form, f => (f.Password, f.RememberMe) = (Secret("secret"), true));
        Assert.Equal((LoginState.LoggingIn, false), (await c.EndAsync(), c.Storage.HasCredentials("p1")));

        var web = new Caller(Path.Combine(_folder, "web"), web: true);
        web.Storage.StoreCredentials(new Credentials("alice", Secret("secret")), "p1");
        var handler = web.Connect(s, "local");
        // Auto-login after the controller is gone throws IOErrorMessageException.
        await s.DisposeAsync(); // the controller goes away after the first connect
        await Assert.ThrowsAsync<IOErrorMessageException>(() => handler.AutoLoginAsync(false));
        Assert.False(web.Start<CredentialsLoginAction>(handler).Authenticating); // the form asks the user
    }

    [Fact]
    public async Task SmartCardLoginSortsRefreshesAndAsksForThePin()
    {
        await using var s = await StartAsync();
        // The card from Other CA is inserted first, yet the form lists the other card first and
        // selects it.
        var other = SmartCardReader.Current.InsertCard("alice", "1111", "Other CA");
        var card = SmartCardReader.Current.InsertCard("alice", "1234");
        try
        {
            var c = new Caller(_folder);
            var form = c.Start<CertificateLoginAction>(c.Connect(s, "certs"));
            Assert.Equal([card.Thumbprint, other.Thumbprint], form.Certificates.Select(x => x.Id));
            Assert.Equal(card.Thumbprint, form.SelectedCertificate.Id);
            SmartCardReader.Current.RemoveCard(other.Thumbprint);
            // Refresh reads the reader again, so the removed card drops out of the list.
            c.Answer(form, f => f.Refresh = true);
            Assert.Equal([card.Thumbprint], form.Certificates.Select(x => x.Id));
            // Submitting the selection asks for the PIN. The right PIN ends in LoggingIn and
            // leaves no pending action.
            Assert.True(c.Answer(form, _ => { }) && form.ShowPinUi);
            c.Answer(form, f => f.Pin = "1234".ToSecureString());
            Assert.Equal((LoginState.LoggingIn, 0), (await c.EndAsync(), c.Actions.GetPendingConsumerActions().Count));
        }
        finally
        {
            // The reader is static, so both cards are removed even when an assert fails.
            SmartCardReader.Current.RemoveCard(other.Thumbprint);
            SmartCardReader.Current.RemoveCard(card.Thumbprint);
        }
    }

    [Fact]
    public async Task Certificate_SelectionPinCancelWrongAndCachedPinService()
    {
        await using var s = await StartAsync();
        var card = SmartCardReader.Current.InsertCard("alice", "1234");
        try
        {
            var c = new Caller(_folder);
            // PIN caching is on so that the later logins in this test can use the stored PIN.
            c.Settings.PinCaching = true;
            var form = c.Start<CertificateLoginAction>(c.Connect(s, "certs"));
            // Picking the card asks for the PIN. Cancelling hides the prompt, and after a plain
            // resubmit a wrong PIN asks again with the incorrect-PIN message.
            Assert.True(c.Answer(form, f => f.SetCertificateThumbprint(card.Thumbprint)) && form.ShowPinUi);
            Assert.True(c.Answer(form, f => f.SetCancelPin()) && !form.ShowPinUi);
            c.Answer(form, _ => { });
            Assert.True(c.Answer(form, f => f.Pin = "0000".ToSecureString()));
            Assert.Equal("The smart card PIN is incorrect.", form.ErrorMessage.Message);
            c.Answer(form, f => f.Pin = "1234".ToSecureString());
            Assert.Equal(LoginState.LoggingIn, await c.EndAsync());

            form = c.Start<CertificateLoginAction>(c.Connect(s, "certs")); // the next login takes the cached PIN
            c.Answer(form, _ => { });
            Assert.Equal((LoginState.LoggingIn, false), (await c.EndAsync(), form.ShowPinUi));
            var other = SmartCardReader.Current.InsertCard("alice", "1111");
            form = c.Start<CertificateLoginAction>(c.Connect(s, "certs")); // another card: the cached PIN is not its own
            Assert.True(c.Answer(form, f => f.SetCertificateThumbprint(other.Thumbprint)) && form.ShowPinUi);
            c.Answer(form, f => f.Pin = "1111".ToSecureString());
            Assert.Equal(LoginState.LoggingIn, await c.EndAsync());
            form = c.Start<CertificateLoginAction>(c.Connect(s, "certs")); // a new selection and its PIN in one answer
            // Giving a selection and its PIN in one submit finishes without asking again, so
            // Answer returns false.
            Assert.False(c.Answer(form, f => { f.SetCertificateThumbprint(card.Thumbprint); f.Pin = "1234".ToSecureString(); }));
            Assert.Equal(LoginState.LoggingIn, await c.EndAsync());
            SmartCardReader.Current.RemoveCard(other.Thumbprint);

            // PinPad supplies the PIN for the service auto-login, which picks the certificate by
            // the PreferredAuthenticationCertificateName setting. The setting is given as ALICE,
            // while the cards were inserted for alice.
            SmartCardReader.Current.PinPad = () => "1234";
            var service = new Caller(Path.Combine(_folder, "service"), service: true);
            service.Storage.SetSetting("PreferredAuthenticationCertificateName", "ALICE");
            var (done, result) = await service.Connect(s, "certs").AutoLoginAsync(false);
            Assert.Equal((true, LoginState.LoggingIn), (done, result.LoginState));
        }
        finally
        {
            // Both static hooks are reset so later tests start without the PIN pad or this card.
            SmartCardReader.Current.PinPad = null;
            SmartCardReader.Current.RemoveCard(card.Thumbprint);
        }
    }

    [Fact]
    public async Task OnBoardingWithATypedCode()
    {
        await using var s = await StartAsync();
        var c = new Caller(_folder);
        var action = await c.OnBoardAsync(s, "totp");
        // A non-numeric code asks again, with the authenticator message and the wrong-code error.
        // The code that OtpChecks.Totp computes from the action's secret for the current time
        // completes enrolment.
        Assert.True(c.Answer(action, a => a.Otp = "abc"));
        Assert.Equal(("Enter the code from your authenticator app.", "The one-time password is not correct."), (action.Message, action.ErrorMessage.Message));
        c.Answer(action, a => a.Otp = OtpChecks.Totp(a.Secret, DateTimeOffset.UtcNow));
        Assert.Equal(LoginState.LoggingIn, await c.EndAsync());
    }

    [Fact]
    public async Task OnBoarding_RadiusReChallengePushOrCancelAndFido2Pin()
    {
        await using var s = await StartAsync();
        Fido2Authenticator.Current = new Fido2Authenticator("4321");
        try
        {
            var c = new Caller(_folder);
            var action = await c.OnBoardAsync(s, "radius");
            // The first RADIUS code triggers a second challenge, shown as the re-enter error plus
            // an extra message for code 2. The second code completes the login.
            Assert.True(c.Answer(action, a => a.Otp = "111111"));
            Assert.Equal(("RADIUS: Enter code 1 from your token.", DisplayMessages.RadiusReEnter, "Enter code 2 from your token."),
                (action.Message, action.ErrorMessage.Message, action.ExtraErrorMessage.Message));
            c.Answer(action, a => a.Otp = "222222");
            Assert.Equal(LoginState.LoggingIn, await c.EndAsync());

            // A push enrolment waits for approval, and ApprovePush is retried until it returns
            // true. Cancelling a second push enrolment ends in Login instead of LoggingIn.
            Assert.True((await c.OnBoardAsync(s, "push")).WaitingPush);
            WaitFor(() => s.Server.Otp.ApprovePush("push"));
            Assert.Equal(LoginState.LoggingIn, await c.EndAsync());
            (await c.OnBoardAsync(s, "push")).Cancel();
            Assert.Equal(LoginState.Login, await c.EndAsync());

            action = await c.OnBoardAsync(s, "fido");
            // The first submit starts the authenticator, which then asks for its PIN. The PIN it
            // was created with completes enrolment, and the controller stores a public key for the
            // fido user.
            c.Answer(action, _ => { });
            WaitFor(() => action.FIDO2PinRequired);
            c.Answer(action, a => a.Fido2Pin = "4321");
            Assert.Equal(LoginState.LoggingIn, await c.EndAsync());
            Assert.NotNull(s.Settings.Users.Single(user => user.Name == "fido").Fido2PublicKey);
        }
        finally
        {
            Fido2Authenticator.Current = null;
        }
    }

    [Fact]
    public async Task ActionsAnsweredByConfigurationOrLinks()
    {
        await using var s = await StartAsync();
        var c = new Caller(_folder, service: true);
        // A service caller answers the credentials action from configuration: the login succeeds
        // and nothing is stored. SubmitWithLinks with goToLogin ends in Login, and an on-boarding
        // action throws when answered by a service response.
        c.Start<CredentialsLoginAction>(c.Connect(s, "local")).PlapResponse(new Config(new Credentials("alice", Secret("secret"))));
        Assert.Equal((LoginState.LoggingIn, false), (await c.EndAsync(), c.Storage.HasCredentials("p1")));
        c.Start<CredentialsLoginAction>(c.Connect(s, "local")).SubmitWithLinks(goToLogin: true);
        Assert.Equal(LoginState.Login, await c.EndAsync());
        var action = c.Start<OnBoardingOtpAction>(c.Factory.CreateOnBoardingOtpLoginHandler(c.Data));
        Assert.Throws<OnboardingProviderNotSupportedException>(() => action.ServiceResponse(new Config(null)));
    }
}
