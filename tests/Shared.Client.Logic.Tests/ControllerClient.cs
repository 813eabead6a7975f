/*
 * Wires one session's controller client for tests. ControllerApi and ControllerLoginApi are built
 * over the same ControllerUrl, TokenProvider and ControllerCertificateProvider, so what a login
 * stores is what the tests and ControllerLogic read. Connect must come first because it sets
 * Provider and Data. LoginAsync then fills the provider's credentials and logs in, while Handlers
 * and Logic build the login handlers and the periodic controller logic over the same objects.
 */
using System.Text;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.FIDO2;
using Xunit;

namespace Shared.Client.Logic.Tests;

/// <summary>
/// One session's client side of a controller, joined as SessionLogic joins it: the API and the
/// login API over one token store and CA, the first connect, the login and the login handlers.
/// </summary>
internal sealed class ControllerClient
{
    /// <summary>
    /// Shared with Api and Login; it holds the claims and entitlement tokens that a login receives.
    /// </summary>
    public readonly TokenProvider Tokens = new();
    /// <summary>
    /// Shared with Api and Login; it holds the CA kept by Connect and the VPN certificate that a
    /// login receives.
    /// </summary>
    public readonly ControllerCertificateProvider Certs = new();
    public readonly ControllerUrl Url;
    public readonly ControllerApi Api;
    public readonly ControllerLoginApi Login;
    public IdentityProvider Provider;
    public LoginData Data;

    public ControllerClient(string url, ISecureStorage storage = null)
    {
        Url = new ControllerUrl(url);
        Api = new ControllerApi(Url, Tokens, Certs);
        Login = new ControllerLoginApi(Api, Certs, storage, Tokens, false);
    }

    public static async Task<ControllerClient> LoggedInAsync(ControllerStandIn s, string user)
    {
        var c = new ControllerClient(s.Url);
        c.Connect(s.CaFingerprint);
        await c.LoginAsync(user);
        return c;
    }

    public static async Task<ControllerClient> OnBoardingAsync(ControllerStandIn s, string user)
    {
        var c = new ControllerClient(s.Url);
        c.Connect(s.CaFingerprint);
        // For a user with an OTP factor, the plain login throws OnBoardingOtpException. The seed
        // is then fetched into Data for LoginWithOnBoardingOtpAsync.
        await Assert.ThrowsAsync<OnBoardingOtpException>(() => c.LoginAsync(user));
        c.Data.OnBoardingOtpSeed = c.Login.InitializeOnBoardingOtpSeed();
        return c;
    }

    /// <summary>First connect; the verified CA is kept, as the session does.</summary>
    public void Connect(string fingerprint, string provider = "local")
    {
        Login.InitializeController(Url, fingerprint, provider, null, out Provider, out var pem, out _);
        // The ??= keeps a CA that is already held, so a repeated Connect does not replace it.
        Certs.CaCertificate ??= pem;
        Data = new LoginData(Url, Provider);
    }

    /// <summary>A credentials login of the user.</summary>
    public Task LoginAsync(string user, string password = "secret")
    {
        ((CredentialProvider)Provider).Credentials = new Credentials(user, new SecureBytes(Encoding.UTF8.GetBytes(password)));
        // A new LoginData is made for each attempt, so Data carries only what this login returned.
        Data = new LoginData(Url, Provider);
        return Login.LoginAsync(Data, new AuthenticationDisplayMessages());
    }

    /// <summary>The login handlers as the session makes them.</summary>
    public LoginHandlerFactory Handlers(ActionCenter actions, AppSettings app, ISettingsManager settings, ISecureStorage storage) =>
        new(new ProviderHandlerFactory(actions, storage), actions, app, settings, storage, Login, new Fido2Handler());

    /// <summary>
    /// The user-action logic gets its own ActionCenter instances, separate from any that are passed
    /// to Handlers.
    /// </summary>
    public ControllerLogic Logic(ISiteStatusProvider status) => new(Url, Provider, Api,
        new UserActionLifeCycleLogic(Provider, new ActionCenter(), Api, null, new ProviderHandlerFactory(new ActionCenter(), null), new Fido2Handler(), Tokens, null, Url),
        Tokens, Certs, status, 0);
}
