/*
 * Runs UserActionLifeCycleLogic against a ControllerStandIn started afresh for each test, after
 * signing in through the controller as a session does. A remedy passed to ConsumeAsync or
 * CreateUserInteractionAsync puts a UserAction into the ActionCenter. The test then plays the user
 * by filling and submitting the action, and ProcessAsync does what a session tick would. Links the
 * ActionCenter sends are fetched with an HttpClient, as a browser would open them. A changed
 * claims token id is how the tests see that a step re-authenticated.
 */
using System.Buffers.Text;
using System.Text;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.FIDO2;
using Shared.Http.Exceptions;
using Stubs.Controller;
using Stubs.Devices;
using Xunit;

namespace Shared.Client.Logic.Tests;

[CollectionDefinition("Security key", DisableParallelization = true)]
public class SecurityKeyCollection;

/// <summary>
/// A signed-in session's UserActionLifeCycleLogic with the controller stand-in; tests play the user.
/// Runs alone: it uses the machine's one security key (Fido2Authenticator.Current).
/// </summary>
[Collection("Security key")]
public class UserActionTests : IAsyncLifetime
{
    /// <summary>
    /// TOTP secret set on the user and used with OtpChecks.Totp to compute a currently valid code.
    /// </summary>
    private const string Secret = "JBFHX9CSUMMI2IFV";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "user-actions-" + Guid.NewGuid());
    private readonly ActionCenter _center = new();
    private readonly DeviceClaimsHandler _claims = new();
    /// <summary>
    /// Id of the certificate provider, so a remedy can name it.
    /// </summary>
    private readonly Guid _certsId = Guid.NewGuid();
    private readonly HttpClient _browser = new();
    private ControllerStandIn _s;
    private ControllerApi _api;
    private TokenProvider _tokens;
    private IdentityProvider _provider;
    private UserActionLifeCycleLogic _logic;

    public async Task InitializeAsync()
    {
        _s = await ControllerStandIn.StartAsync(s =>
        {
            // Adds certificate, SAML and OIDC providers; SignInUser is the user that external
            // sign-ins return, and the reader's card issuer is added to the controller's card
            // issuers.
            s.Providers.AddRange([new() { Id = _certsId, Name = "certs", Type = "certificate" }, new() { Id = Guid.NewGuid(), Name = "idp", Type = "saml" },
                new() { Id = Guid.NewGuid(), Name = "sso", Type = "oidc", ClientId = "vpn" }]);
            s.SignInUser = "alice";
            s.CardIssuers.Add(SmartCardReader.Issuer());
        });
        // Links are requested without awaiting; the sign-in completes on the controller side, and
        // the tests poll for its effect.
        _center.OnSendSamlLink += (link, _) => _browser.GetAsync(link);
        _center.OnSendWeblink += link => _browser.GetAsync(link);
        // Alice signed in with her password, as the session does.
        var client = await ControllerClient.LoggedInAsync(_s, "alice");
        (_api, _tokens, _provider) = (client.Api, client.Tokens, client.Provider);
        var storage = new SecureStorage(_folder);
        // The logic works on the signed-in client's API, tokens and provider; its storage lives in
        // this test's temporary folder.
        _logic = new UserActionLifeCycleLogic(_provider, _center, _api, _claims, new ProviderHandlerFactory(_center, storage), new Fido2Handler(),
            _tokens, new SettingsManager(storage), client.Url);
    }

    public async Task DisposeAsync()
    {
        _logic.Dispose();
        await _s.DisposeAsync();
        Directory.Delete(_folder, true);
        _browser.Dispose();
    }

    /// <summary>
    /// The first configured user; tests switch its OTP kind and codes.
    /// </summary>
    private ControllerUser Alice => _s.Settings.Users[0];
    /// <summary>
    /// Changes whenever a new claims token is issued.
    /// </summary>
    private string ClaimsId => _tokens.ClaimsToken.Info.TokenId;

    private List<IAction> Pendings => _center.GetPendingConsumerActions();
    /// <summary>
    /// Throws unless exactly one pending action of that type exists, so tests remove finished
    /// actions before asking again.
    /// </summary>
    private T Pending<T>() where T : UserAction => Pendings.OfType<T>().Single();

    /// <summary>The user fills and submits the action; the session's next tick processes it.</summary>
    private async Task<T> AnswerAsync<T>(T action, Action<T> fill = null) where T : UserAction
    {
        fill?.Invoke(action);
        action.Submit();
        await _logic.ProcessAsync();
        return action;
    }

    private Task RemedyAsync(IConsumable remedy) => _logic.ConsumeAsync(remedy);

    private Task OtpRemedyAsync(string message = "Code?") =>
        RemedyAsync(new RemedyOtp { ActionIdentifier = "otp", Message = message, RemedyProperties = new() });

    /// <summary>
    /// With process set, ProcessAsync is passed to the poll so that a submitted action keeps moving
    /// while the test waits.
    /// </summary>
    private Task Until(Func<bool> condition, bool process = false) => DriverStandIn.UntilAsync(condition, process ? _logic.ProcessAsync : null);

    [Fact]
    public async Task TypedOtpWrongCodeThenRadiusReChallenge()
    {
        (Alice.Otp, Alice.RadiusCodes, var before) = ("RadiusChallenge", ["111111", "222222"], ClaimsId);
        // The placeholder in the message is replaced by the current RADIUS challenge text.
        await OtpRemedyAsync("RADIUS: " + RadiusChallenge.MessagePlaceholder);
        var action = await AnswerAsync(Pending<OtpAction>(), a => a.Otp = "999999");
        Assert.Equal(("RADIUS: Enter code 1 from your token.", "The one-time password is not correct."), (action.Message, action.ErrorMessage?.Message));
        await AnswerAsync(action, a => a.Otp = "111111");
        // The first right code brings a second challenge rather than a token, so the claims id is
        // unchanged.
        Assert.Equal(("RADIUS: Enter code 2 from your token.", DisplayMessages.RadiusReEnter, "Enter code 2 from your token.", before),
            (action.Message, action.ErrorMessage.Message, action.ExtraErrorMessage.Message, ClaimsId));
        await AnswerAsync(action, a => a.Otp = "222222");
        // The second code completes the OTP, and a new claims token is issued.
        Assert.Equal((true, true), (action.ShowSuccessfulCheck, before != ClaimsId));
    }

    [Fact]
    public async Task PushOtpCancelAndRetry()
    {
        (Alice.Otp, var before) = ("Push", ClaimsId);
        await OtpRemedyAsync();
        var action = Pending<OtpAction>();
        action.Activate(); // shown: the push starts
        var first = action.PushTask;
        // Cancelling ends the running push task but leaves the action pending with no new token.
        action.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first.Task);
        Assert.Equal((true, before), (Pendings.Contains(action), ClaimsId));
        action.Submit(); // retry
        action.Activate();
        await Until(() => _s.Server.Otp.ApprovePush("alice"));
        await Until(() => action.ShowSuccessfulCheck, process: true);
        Assert.NotEqual(before, ClaimsId);
    }

    [Fact]
    public async Task Fido2OtpWrongPinThenRight()
    {
        // A process-wide security key with PIN 1234; reset in finally.
        Fido2Authenticator.Current = new Fido2Authenticator("1234");
        try
        {
            Alice.Otp = "Fido2";
            await OtpRemedyAsync();
            var action = Pending<OtpAction>();
            action.Activate();
            // Activation contacts the key, which asks for its PIN.
            await Until(() => action.Fido2PinRequired);
            action.Fido2Pin = "0000";
            action.Submit(); // the key answers before the session's next tick
            await Until(() => action.ErrorMessage?.Message == "The security key PIN is incorrect.");
            await _logic.ProcessAsync();
            await AnswerAsync(action, a => a.Fido2Pin = "1234");
            await Until(() => action.ShowSuccessfulCheck);
            Assert.Null(action.ErrorMessage?.Message); // the new try started without the old error
            Assert.NotNull(Alice.Fido2PublicKey); // registered with the controller
        }
        finally
        {
            Fido2Authenticator.Current = null;
        }
    }

    [Fact]
    public async Task DisplayMessagesAndListeners()
    {
        var (first, second) = (new Listener(), new Listener());
        // The same action id in two groups gives one action that lists both groups, with first as
        // its end listener.
        foreach (var group in new[] { "g1", "g2" })
            await _logic.CreateUserInteractionAsync(new RemedyDisplayMessage { ActionIdentifier = "a", GroupId = group }, first, new() { DisplayName = "IT" });
        var a = Pending<DisplayMessageAction>();
        a.Submit(); // a fullscreen update before the next tick leaves it processing
        await _logic.ConsumeAsync(new RemedyDisplayMessage { ActionIdentifier = "a", GroupId = "g2" }, new() { ShowFullscreen = true });
        Assert.True(a.Processing);
        await _logic.ProcessAsync();
        var props = new ConsumableProperties { ShowFullscreen = true };
        // Two actions at once, with second as their listener and the shared properties.
        await _logic.CreateMultipleUserInteractionsAsync([new RemedyDisplayMessage { ActionIdentifier = "b" }, new UnsupportedShortcutConsumable("x")], second, props);
        _logic.TryRemoveExisting();
        Pending<DisplayMessageAction>().Cancel();
        _logic.RemoveRequests(typeof(UnsupportedShortcutAction));
        // first is called once, when a finishes; second, whose actions were cancelled or removed,
        // is never called. props ends with ShowFullscreen false, and nothing is left pending.
        Assert.Equal(("g1,g2", "IT", ActionState.Done, 1, 0, false, 0), (string.Join(",", a.GroupIds), a.Source, a.State, first.Calls,
            second.Calls, props.ShowFullscreen, Pendings.Count));
    }

    [Fact]
    public async Task ReasonEmptyThenDeviceClaim()
    {
        await RemedyAsync(new RemedyReason { ActionIdentifier = "why", RemedyProperties = new() { ClaimSuffix = "vpn", DisplayName = "IT" } });
        // An empty reason is not accepted: no claims token is made and no success is shown.
        var action = await AnswerAsync(Pending<ReasonAction>());
        Assert.Equal((null, false, "IT"), (_claims.DeviceClaimsToken, action.ShowSuccessfulCheck, action.Source));
        await AnswerAsync(action, a => a.Reason = "Maintenance");
        // The reason lands in the device claims under "reason." plus the claim suffix.
        Assert.Contains("\"reason.vpn\":\"Maintenance\"", Encoding.UTF8.GetString(Base64Url.DecodeFromChars(_claims.DeviceClaimsToken.Token.Split('.')[1])));
    }

    [Fact]
    public async Task EnterPasswordCredentialsCertificateWithPinAndExternal()
    {
        var before = ClaimsId;
        // A wrong password shows an error and issues no token.
        await RemedyAsync(new RemedyEnterPassword { ActionIdentifier = "pw", RemedyProperties = new() { ProviderId = _s.Settings.Providers[0].Id } });
        var action = await AnswerAsync(Pending<EnterPasswordCredentialsAction>(), a => a.Password = "wrong");
        Assert.Equal(("The password is not correct.", before), (action.ErrorMessage?.Message, ClaimsId));
        await AnswerAsync(action, a => a.Password = "secret");
        Assert.Equal((true, true), (action.ShowSuccessfulCheck, before != ClaimsId));

        // A card for the user with PIN 1234; removed in finally so the reader is empty for other
        // tests.
        var card = SmartCardReader.Current.InsertCard("alice", "1234");
        try
        {
            // A certificate provider no login chose a certificate for: the remedy takes the card.
            before = ClaimsId;
            await RemedyAsync(new RemedyEnterPassword { ActionIdentifier = "cert", RemedyProperties = new() { ProviderId = _certsId } });
            var pin = await AnswerAsync(Pending<EnterPasswordCertificatePinAction>(), a => a.Pin = "0000");
            Assert.Equal(("The smart card PIN is incorrect.", before), (pin.ErrorMessage?.Message, ClaimsId));
            await AnswerAsync(pin, a => a.Pin = "1234");
            Assert.Equal((true, true), (pin.ShowSuccessfulCheck, before != ClaimsId));
        }
        finally
        {
            SmartCardReader.Current.RemoveCard(card.Thumbprint);
        }

        _s.Settings.SignInUser = null; // a SAML sign-in that brings no token back
        await RemedyAsync(new RemedyEnterPassword { ActionIdentifier = "none", RemedyProperties = new() { ProviderId = _s.Settings.Providers[2].Id } });
        var refused = await AnswerAsync(Pending<EnterPasswordExternalAction>());
        // The failure arrives after the browser request, so it is polled.
        await Until(() => refused.ErrorMessage != null);
        Assert.Equal(DisplayMessages.InternalError, refused.ErrorMessage.Message);
        _s.Settings.SignInUser = "alice";
        // Removed so that the Pending calls in the loop find only the new action.
        _center.RemoveRequest(refused);

        foreach (var provider in _s.Settings.Providers.Where(p => p.Type is "saml" or "oidc"))
        {
            before = ClaimsId; // signs in at the identity provider through the link the UI opens
            await RemedyAsync(new RemedyEnterPassword { ActionIdentifier = provider.Name, RemedyProperties = new() { ProviderId = provider.Id } });
            var external = await AnswerAsync(Pending<EnterPasswordExternalAction>());
            await Until(() => external.ShowSuccessfulCheck);
            Assert.Equal((provider.Name, true), (external.Name, before != ClaimsId));
            _center.RemoveRequest(external);
        }
    }

    [Fact]
    public async Task RenewalErrorThenSuccess()
    {
        var renewals = 0;
        // The callback counts the renewal requests the action starts.
        await RemedyAsync(new TokenRenewalConsumable(() => renewals++));
        var action = await AnswerAsync(Pending<RenewCredentialsAction>(), a => a.Password = new SecureBytes("wrong"u8.ToArray()));
        // the controller logic signs in with the renewed credentials and reports the result
        var refused = await Assert.ThrowsAsync<HttpUnauthorizedException>(() => _api.UpdateClaimsTokenAsync(_provider));
        _logic.TokenRenewalResult(new ErrorMessage(refused.Message));
        Assert.Equal((1, refused.Message, false), (renewals, action.ErrorMessage?.Message, action.ShowSuccessfulCheck));
        await AnswerAsync(action, a => a.Password = new SecureBytes("secret"u8.ToArray()));
        await _api.UpdateClaimsTokenAsync(_provider);
        // A null result means success.
        _logic.TokenRenewalResult(null);
        Assert.Equal((2, true), (renewals, action.ShowSuccessfulCheck));
    }

    [Fact]
    public async Task MfaRenewalCachedCodeRefusedThenReplayed()
    {
        (Alice.Otp, Alice.TotpSecret) = ("Secret", Secret);
        var (done, failovers) = (new List<PostAuthenticationResponse>(), 0);
        // Each call makes a fresh renewal consumable; the first callback collects completed
        // responses and the last counts failovers.
        RenewalMfaConsumable Renewal() => new("Code?", done.Add, () => { }, () => { }, () => failovers++);
        await RemedyAsync(Renewal());
        var action = await AnswerAsync(Pending<OtpAction>(), a => a.Otp = "000000"); // wrong, and cached
        Assert.Equal("The one-time password is not correct.", action.ErrorMessage?.Message);
        action.Cancel();

        await RemedyAsync(Renewal()); // the cached code is refused: the user is asked
        _s.Settings.InternalError = true; // the controller fails: failover, the code stays cached
        // A valid current code, but the controller's internal error leads to a failover instead of
        // completion.
        action = await AnswerAsync(Pending<OtpAction>(), a => a.Otp = OtpChecks.Totp(Secret, DateTimeOffset.UtcNow));
        Assert.Equal((DisplayMessages.InternalError, 1, 0), (action.ErrorMessage?.Message, failovers, done.Count));
        action.Cancel();

        _s.Settings.InternalError = false;
        await RemedyAsync(Renewal()); // replayed without a prompt
        // The cached code is replayed: the response carries the current claims token, and no
        // action is left.
        Assert.Equal((ClaimsId, 0), (done.Single().ClaimsToken.Info.TokenId, Pendings.Count));
    }

    [Fact]
    public async Task UpdatePasswordAndShortcutNotices()
    {
        var starts = 0;
        // Fails the first start and succeeds from the second on: starts 1 gives "No installer.",
        // and starts 2 gives null and returns true.
        bool Start(out ErrorMessage error) => (error = ++starts == 1 ? new("No installer.") : null) == null;
        await RemedyAsync(new UpdateClientConsumable(new UpdateResult { State = UpdateClientState.Complete, StartUpdateAction = Start }));
        // Both update states merge into one action that is informed and downloading.
        await RemedyAsync(new UpdateClientConsumable(new UpdateResult { State = UpdateClientState.Downloading }));
        var update = Pending<NewClientUpdateAction>();
        Assert.Equal((true, true), (update.IsInformed, update.IsDownloading));
        await AnswerAsync(update);
        Assert.Equal(("No installer.", true), (update.ErrorMessage?.Message, update.IsInformed));
        await AnswerAsync(update);
        // The second start succeeds, which clears the error and the informed flag.
        Assert.Equal((2, null, false), (starts, update.ErrorMessage, update.IsInformed));

        await RemedyAsync(new PasswordWarningConsumable("Expires soon.", DateTime.Now.AddDays(3)));
        await AnswerAsync(Pending<PasswordExpirationAction>());
        await RemedyAsync(new UnsupportedShortcutConsumable("mail-app"));
        Pending<UnsupportedShortcutAction>().Deactivate();
        // The answered warning and the deactivated shortcut leave only the update pending.
        Assert.Same(update, Assert.Single(Pendings));
    }

    [Fact]
    public async Task MotdOncePerMessage()
    {
        _s.Settings.MessageOfTheDay = "Hi";
        // Refreshing the entitlement tokens brings the controller's message of the day.
        _api.UpdateEntitlementTokens();
        var action = await AnswerAsync(Pending<MessageOfTheDayAction>());
        _api.UpdateEntitlementTokens();
        // The same message is not offered again once it was answered; Collective is the
        // controller's host.
        Assert.Equal(("Hi", "127.0.0.1", 0), (action.Message, action.Collective, Pendings.Count));
        _s.Settings.MessageOfTheDay = "Bye";
        _api.UpdateEntitlementTokens();
        // A changed message is offered anew.
        Assert.Equal("Bye", Pending<MessageOfTheDayAction>().Message);
    }

    [Fact]
    public async Task ConfigurationUpdateErrorThenRetry()
    {
        var (attempts, newer, applying) = (0, 0, new TaskCompletionSource());
        // The first apply attempt throws; the second waits on applying, so a newer update can
        // arrive mid-apply.
        await RemedyAsync(new ProfileConfigurationUpdateConsumable(async () =>
        {
            if (++attempts == 1) throw new ErrorMessageException("bad");
            await applying.Task;
        }));
        var action = Pending<ProfileConfigurationUpdateAction>();
        action.Submit();
        await Until(() => action.ErrorMessage != null, process: true);
        // The error is shown prefixed with the invalid-update message.
        Assert.Equal($"{DisplayMessages.InvalidConfigurationUpdate}: bad", action.ErrorMessage.Message);
        action.Submit();
        await Until(() => attempts == 2, process: true);
        await RemedyAsync(new ProfileConfigurationUpdateConsumable(async () => newer++)); // arrives while applying
        applying.SetResult();
        await Until(() => action.State == ActionState.Done, process: true);
        // The action took two attempts, and the newer update ran once.
        Assert.Equal((2, 1), (attempts, newer));
    }

    private sealed class Listener : IUserActionEndListener
    {
        public int Calls;
        public void UserActionFinished() => Calls++;
    }
}
