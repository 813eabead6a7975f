/*
 * Integration tests of the controller client against a ControllerStandIn that xUnit starts anew
 * for each test through IAsyncLifetime. Tests build ControllerClient objects from the server's URL
 * and CA fingerprint and change the server's Settings to provoke a case. They then check the
 * tokens and certificates left in the client's shared TokenProvider and
 * ControllerCertificateProvider. ControllerLogic passes get explicit Time values, so the logic's
 * timers follow the test's clock.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Cryptography;
using Stubs.Controller;
using Stubs.Devices;
using Xunit;

namespace Shared.Client.Logic.Tests;

public class ControllerTests : IAsyncLifetime
{
    private ControllerStandIn _s;

    /// <summary>
    /// This runs before every test, because xUnit makes a new class instance per test. Each test
    /// therefore gets a fresh server and may change its Settings freely.
    /// </summary>
    public async Task InitializeAsync() => _s = await ControllerStandIn.StartAsync(s =>
    {
        // bob may reach only site-a. nobody has no site, which the login turns into
        // NoEntitlementToken.
        s.Users.AddRange([ControllerStandIn.User("bob", "site-a"), ControllerStandIn.User("nobody")]);
        // Adds four OTP users, named after their second factor, all on site-a with the same TOTP
        // secret and the RADIUS codes 111111 and 222222.
        foreach (var (name, otp) in new[] { ("totp", "Secret"), ("radius", "RadiusChallenge"), ("push", "Push"), ("fido", "Fido2") })
        {
            var user = ControllerStandIn.User(name, "site-a");
            (user.Otp, user.TotpSecret, user.RadiusCodes) = (otp, "JBFHX9CSUMMI2IFV", ["111111", "222222"]);
            s.Users.Add(user);
        }

        s.Providers.Add(new() { Name = "certs", Type = "certificate", CertificatePriorities = [new() { Priority = 1, Issuer = "CN=Issuing" }] });
        s.Providers.Add(new() { Name = "idp", Type = "saml", RedirectUrl = "https://127.0.0.1/saml" });
    });

    public async Task DisposeAsync() => await _s.DisposeAsync();

    [Fact]
    public void FirstConnectChecksTheFingerprintAndFindsTheProvider()
    {
        var c = new ControllerClient(_s.Url);
        // A fingerprint that doesn't match and a null one both fail with InvalidCertificateError.
        // No CA is kept after either.
        Assert.Equal(DisplayMessages.InvalidCertificateError, Assert.Throws<ErrorMessageException>(() => c.Connect(new string('0', 64))).Message);
        Assert.Equal(DisplayMessages.InvalidCertificateError, Assert.Throws<ErrorMessageException>(() => c.Connect(null)).Message);
        Assert.Null(c.Certs.CaCertificate);

        // The fingerprint passed as the fourth argument lets the CA be accepted although the
        // second one, "00", does not match. matched returns that argument as given, in upper case,
        // while the PEM's thumbprint is the lower-case form.
        c.Login.InitializeController(c.Url, "00", "certs", _s.CaFingerprint.ToUpperInvariant(), out var provider, out var pem, out var matched);
        Assert.Equal((_s.CaFingerprint, _s.CaFingerprint.ToUpperInvariant()), (pem.GetSha256ThumbprintLower(), matched));
        Assert.Equal("CN=Issuing", Assert.IsType<CertificateProvider>(provider).CertificatePriorities.Single().Issuer);
        Assert.True(c.Login.IsControllerInitialized());
        Assert.Equal(DisplayMessages.InvalidIdentityProvider, Assert.Throws<ErrorMessageException>(() => c.Connect(_s.CaFingerprint, "none")).Message);
    }

    [Fact]
    public void FirstConnectErrors()
    {
        Assert.Equal(DisplayMessages.NotAController, Assert.Throws<ErrorMessageException>(() => new ControllerClient(_s.Url + "other/").Connect(_s.CaFingerprint)).Message);
        // Binding to port 0 lets the OS pick a free port. Stopping the listener leaves a port
        // where the connection fails, which surfaces as IOErrorMessageException.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        listener.Stop(); // nothing listens on its port now
        Assert.Throws<IOErrorMessageException>(() => new ControllerClient($"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/").Connect(_s.CaFingerprint));
        // MinApiVersion 2 and InternalError each make the first connect fail with their own
        // message. With both set, InternalError's message is the one reported.
        _s.Settings.MinApiVersion = 2;
        Assert.Equal(DisplayMessages.ApiIncompatibleError, Assert.Throws<ErrorMessageException>(() => new ControllerClient(_s.Url).Connect(_s.CaFingerprint)).Message);
        _s.Settings.InternalError = true;
        Assert.Equal(DisplayMessages.InternalError, Assert.Throws<ErrorMessageException>(() => new ControllerClient(_s.Url).Connect(_s.CaFingerprint)).Message);
    }

    [Fact]
    public async Task LoginGetsClaimsEntitlementsAndVpnCertificate()
    {
        (_s.Settings.MessageOfTheDay, _s.Settings.KeepMeSignedIn) = ("Welcome", Toggle.Disabled);
        var c = await ControllerClient.LoggedInAsync(_s, "alice");
        // The claims token expires about an hour after login; the window allows a minute either
        // way.
        Assert.InRange(c.Tokens.ClaimsToken.Info.ExpirationTime, DateTime.Now.AddMinutes(59), DateTime.Now.AddMinutes(61));
        Assert.Equal(["site-a", "site-b"], c.Tokens.EntitlementTokens.Select(token => token.SiteId));
        Assert.Equal(Toggle.Disabled, c.Data.ForceKeepMeSignedIn);
        Assert.Contains(c.Data.Consumables, consumable => consumable is MotdConsumable);
        Assert.True(c.Certs.VpnCertificate.HasPrivateKey);
        // The VPN certificate comes with its private key and is issued by the CA kept at connect.
        Assert.Equal(X509Certificate2.CreateFromPem(c.Certs.CaCertificate).Subject, c.Certs.VpnCertificate.Issuer);
    }

    [Fact]
    public async Task LoginErrorsClearTheTokens()
    {
        var c = new ControllerClient(_s.Url);
        c.Connect(_s.CaFingerprint);
        // A wrong password, a user who still has to enrol an OTP, and a user without sites each
        // fail in their own way. Afterwards no claims token is held.
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, (await Assert.ThrowsAsync<ErrorMessageException>(() => c.LoginAsync("alice", "wrong"))).Message);
        Assert.Equal("totp", (await Assert.ThrowsAsync<OnBoardingOtpException>(() => c.LoginAsync("totp"))).Username);
        Assert.Equal(DisplayMessages.NoEntitlementToken, (await Assert.ThrowsAsync<ErrorMessageException>(() => c.LoginAsync("nobody"))).Message);
        Assert.Null(c.Tokens.ClaimsToken);
        _s.Settings.MinApiVersion = 2;
        Assert.Equal(DisplayMessages.ApiIncompatibleError, (await Assert.ThrowsAsync<ErrorMessageException>(() => c.LoginAsync("alice"))).Message);
    }

    [Fact]
    public async Task LoginRetriesOnTheNextCaAfterTheCaChange()
    {
        _s.Settings.AnnounceNextCa = true;
        var c = await ControllerClient.LoggedInAsync(_s, "alice");
        // One ControllerLogic pass gives the client the next CA while the current one is still in
        // use.
        await c.Logic(new Status()).ProcessAsync(Time.Now); // learns the next CA over the trusted connection
        _s.Server.SwitchToNextCa();
        // After the server switches CA, the login still succeeds. The CA held afterwards is the
        // next CA, which also issued the new VPN certificate.
        await c.LoginAsync("alice");
        Assert.Equal(_s.NextCaFingerprint, c.Certs.CaCertificate.GetSha256ThumbprintLower());
        Assert.Equal(X509Certificate2.CreateFromPem(c.Certs.CaCertificate).Subject, c.Certs.VpnCertificate.Issuer);
    }

    [Fact]
    public async Task OnBoardingWithTotpSecret()
    {
        var c = await ControllerClient.OnBoardingAsync(_s, "totp");
        var secret = Assert.IsType<SecretOtp>(c.Data.OnBoardingOtpSeed);
        var code = OtpChecks.Totp(secret.Secret, DateTimeOffset.UtcNow);
        // Adding 500000 modulo 1000000 always gives a different six-digit code. For example,
        // 123456 becomes 623456 and 654321 becomes 154321.
        var wrong = ((int.Parse(code) + 500_000) % 1_000_000).ToString("D6");
        await Assert.ThrowsAsync<ErrorMessageException>(() => c.Login.LoginWithOnBoardingOtpAsync(c.Data, wrong, () => false));
        // A refused code leaves the on-boarding open, so the right code can still complete it with
        // the same Data.
        await c.Login.LoginWithOnBoardingOtpAsync(c.Data, code, () => false);
        Assert.Equal("site-a", c.Tokens.EntitlementTokens.Single().SiteId);
        Assert.NotNull(c.Certs.VpnCertificate);
        Assert.IsType<NoSeed>((await ControllerClient.OnBoardingAsync(_s, "totp")).Data.OnBoardingOtpSeed); // enrolled now
    }

    [Fact]
    public async Task OnBoardingWithRadiusPushAndFido2()
    {
        var c = await ControllerClient.OnBoardingAsync(_s, "radius");
        var first = (RadiusChallenge)c.Data.OnBoardingOtpSeed;
        // The first RADIUS code gets a new challenge instead of a login.
        // RadiusReinitializeException carries its text, and the seed is fetched again before the
        // second code.
        var again = await Assert.ThrowsAsync<RadiusReinitializeException>(() => c.Login.LoginWithOnBoardingOtpAsync(c.Data, "111111", () => false));
        var second = Assert.IsType<RadiusChallenge>(c.Data.OnBoardingOtpSeed = c.Login.InitializeOnBoardingOtpSeed());
        Assert.Equal(("Enter code 2 from your token.", true), (again.ExtraMessage, second.State != first.State));
        await c.Login.LoginWithOnBoardingOtpAsync(c.Data, "222222", () => false);
        Assert.NotNull(c.Certs.VpnCertificate);

        c = await ControllerClient.OnBoardingAsync(_s, "push");
        Assert.IsType<PushOtp>(c.Data.OnBoardingOtpSeed);
        var polls = 0;
        // The predicate returns true on its third call, which ends the waiting push login with
        // OperationCanceledException.
        await Assert.ThrowsAsync<OperationCanceledException>(() => c.Login.LoginWithOnBoardingOtpAsync(c.Data, "push", () => ++polls > 2));
        // The login runs on the thread pool while the test retries ApprovePush until it succeeds,
        // which lets the pending push login finish.
        var pushing = Task.Run(() => c.Login.LoginWithOnBoardingOtpAsync(c.Data, "push", () => false));
        await Until(() => _s.Server.Otp.ApprovePush("push"));
        await pushing;
        Assert.NotNull(c.Tokens.ClaimsToken);

        c = await ControllerClient.OnBoardingAsync(_s, "fido");
        var fido = (FIDO2Otp)c.Data.OnBoardingOtpSeed;
        Assert.True(fido.IsRegistrationFlow);
        // This assertion completes a registration. A later on-boarding of the same user is no
        // longer a registration flow, and an assertion from another new Fido2Authenticator is
        // refused there.
        await c.Login.LoginWithOnBoardingOtpAsync(c.Data, new Fido2Authenticator().GetAssertion(fido.Challenge, null), () => false);
        c = await ControllerClient.OnBoardingAsync(_s, "fido");
        fido = (FIDO2Otp)c.Data.OnBoardingOtpSeed;
        Assert.False(fido.IsRegistrationFlow);
        await Assert.ThrowsAsync<ErrorMessageException>(() => c.Login.LoginWithOnBoardingOtpAsync(c.Data, new Fido2Authenticator().GetAssertion(fido.Challenge, null), () => false));
    }

    [Fact]
    public async Task ProviderDetailsAndDnsProbeWithoutController()
    {
        var c = new ControllerClient(_s.Url);
        c.Connect(_s.CaFingerprint);
        Assert.Equal(1, c.Login.GetProviderDetails("certs").CertificatePriorities.Single().Priority);
        Assert.Equal("https://127.0.0.1/saml", c.Login.GetProviderDetails("idp").RedirectUrl);
        Assert.Null(c.Login.GetProviderDetails("none"));
        Assert.False(await new ControllerLoginApi(c.Api, c.Certs, null, c.Tokens, false).IsDnsResponsive());
    }

    [Fact]
    public async Task ControllerLogicRenewsVpnCertificateLearnsNextCaAndRefreshesDeviceClaims()
    {
        _s.Settings.AnnounceNextCa = true;
        var c = await ControllerClient.LoggedInAsync(_s, "alice");
        var (vpn, claims, status) = (c.Certs.VpnCertificate.Thumbprint, c.Tokens.ClaimsToken.Info.TokenId, new Status());
        // Forcing a VPN certificate update makes the next pass renew the certificate and reset the
        // flag to NoUpdate.
        c.Certs.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
        var logic = c.Logic(status);
        var t = DateTime.UtcNow;
        await logic.ProcessAsync(new Time(t));
        Assert.NotEqual(vpn, c.Certs.VpnCertificate.Thumbprint);
        Assert.Equal(CertificationForceUpdate.NoUpdate, c.Certs.CertificationForceUpdate);
        Assert.Equal(_s.NextCaFingerprint, c.Certs.NextCaCertificate.GetSha256ThumbprintLower());
        // The first pass leaves the claims token alone; the pass one second later renews it.
        Assert.Equal(claims, c.Tokens.ClaimsToken.Info.TokenId);
        await logic.ProcessAsync(new Time(t.AddSeconds(1)));
        Assert.NotEqual(claims, claims = c.Tokens.ClaimsToken.Info.TokenId);
        await logic.ProcessAsync(new Time(t.AddSeconds(2))); // device-claims timer starts again
        // While the site status is Suspended, the pass at +3 s keeps the claims token. The first
        // pass after resuming, at +4 s, renews it.
        status.Suspended = true;
        await logic.ProcessAsync(new Time(t.AddSeconds(3)));
        Assert.Equal(claims, c.Tokens.ClaimsToken.Info.TokenId);
        status.Suspended = false;
        await logic.ProcessAsync(new Time(t.AddSeconds(4)));
        Assert.NotEqual(claims, c.Tokens.ClaimsToken.Info.TokenId);
    }

    [Fact]
    public async Task RefusedCertificateSwitchesToNextCaAfterTheRetryTimerAnd406Throws()
    {
        _s.Settings.AnnounceNextCa = true;
        var c = await ControllerClient.LoggedInAsync(_s, "alice");
        var logic = c.Logic(new Status());
        var t = DateTime.UtcNow;
        await logic.ProcessAsync(new Time(t));
        _s.Server.SwitchToNextCa();
        var claims = c.Tokens.ClaimsToken.Info.TokenId;
        // Once the server uses the next CA, the following pass marks NextCaCert for a forced
        // update.
        await logic.ProcessAsync(new Time(t.AddSeconds(1)));
        Assert.Equal(CertificationForceUpdate.NextCaCert, c.Certs.CertificationForceUpdate);
        await logic.ProcessAsync(new Time(t.AddSeconds(1.5))); // the retry timer (1 s) holds it back
        Assert.Equal(claims, c.Tokens.ClaimsToken.Info.TokenId);
        // Only the pass beyond the retry timer, at +2.1 s, gets through and renews the claims
        // token.
        await logic.ProcessAsync(new Time(t.AddSeconds(2.1)));
        Assert.NotEqual(claims, c.Tokens.ClaimsToken.Info.TokenId);
        _s.Settings.MinApiVersion = 2;
        // After the minimum API version is raised, the pass at +10 s returns normally and the one
        // at +11 s throws ApiVersionIncompatibleException.
        await logic.ProcessAsync(new Time(t.AddSeconds(10)));
        await Assert.ThrowsAsync<ApiVersionIncompatibleException>(() => logic.ProcessAsync(new Time(t.AddSeconds(11))));
    }

    [Fact]
    public async Task LogoutFreesTheLicenceAndCleanUpForgetsTheController()
    {
        // With only one licence, bob's login fails with LicenseError while alice holds it.
        _s.Settings.MaxConcurrentUsers = 1;
        var alice = await ControllerClient.LoggedInAsync(_s, "alice");
        var bob = new ControllerClient(_s.Url);
        bob.Connect(_s.CaFingerprint);
        Assert.Equal(DisplayMessages.LicenseError, (await Assert.ThrowsAsync<ErrorMessageException>(() => bob.LoginAsync("bob"))).Message);
        // Disposing alice's ControllerLogic releases her session: her Api is no longer
        // initialized, and bob's login then succeeds.
        alice.Logic(new Status()).Dispose();
        Assert.False(alice.Api.IsInitialized);
        await bob.LoginAsync("bob");
        bob.Login.CleanUp();
        Assert.Null(bob.Tokens.ClaimsToken);
        Assert.False(bob.Login.IsControllerInitialized());
    }

    private static Task Until(Func<bool> condition) => DriverStandIn.UntilAsync(condition);

    /// <summary>
    /// An ISiteStatusProvider whose Suspended flag the tests flip between ControllerLogic passes.
    /// </summary>
    private sealed class Status : ISiteStatusProvider
    {
        public bool Suspended { get; set; }
    }
}
