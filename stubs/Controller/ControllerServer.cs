// Stands in for the controller: its HTTPS REST API (JSON, Kestrel on 127.0.0.1) as ControllerApi
// calls it. CA certificates, identity providers, sign-in (a check per provider type) with the
// on-boarding second factor, claims and entitlement tokens, VPN certificates, token checks,
// device-claims refresh and logout. Every /api call needs an accepted Api-Version header (else 406).
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Request;
using Shared.Client.Logic.Components.Controller.Response;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Stubs.Controller;

/// <summary>
/// Serves a loopback HTTPS REST API whose routes run behind CheckCallAsync, which answers /api
/// calls with 500 while InternalError is set, or 406 for a missing or out-of-range Api-Version,
/// before any route is reached. A login picks the sign-in check by the provider's Type. When no
/// user is found, it falls back to IdentityProviders.SendToSignIn, then to 401. A user with a
/// second factor gets 412, and a claims token only through /api/otp/validate. Bearer tokens without
/// a "site" claim identify the caller. Fetching entitlements takes a seat per user with sites, up
/// to MaxConcurrentUsers, and logout frees it. SwitchToNextCa raises Tokens.Generation, so
/// token-check flags tokens of an earlier generation. Url is set only once StartAsync has finished.
/// </summary>
public class ControllerServer : IAsyncDisposable
{
    private readonly HashSet<string> _seats = [];
    private WebApplication _app;

    public ControllerServer(ControllerSettings settings)
    {
        Settings = settings;
        SignInChecks["credentials"] = data =>
            Settings.Users.FirstOrDefault(user => user.Name == data.Username && data.Password != null && user.Password == data.Password);
        SignInChecks["certificate"] = data => CertificateSignIn.Check(Settings, data);
        IdentityProviders = new IdentityProviderSignIn(this);
    }

    public ControllerSettings Settings { get; }
    public ControllerCertificates Certificates { get; } = new();
    public TokenIssuer Tokens { get; } = new();
    public OtpChecks Otp { get; } = new();
    public IdentityProviderSignIn IdentityProviders { get; }

    /// <summary>Sign-in checks by provider type: the user the provider data proves, or null.</summary>
    public Dictionary<string, Func<ProviderDataContract, ControllerUser>> SignInChecks { get; } = new();

    /// <summary>Base URL, e.g. https://127.0.0.1:12345/ (set by StartAsync).</summary>
    public string Url { get; private set; }

    public string CaFingerprint => Certificates.Fingerprint(0);
    public string NextCaFingerprint => Certificates.Fingerprint(1);

    public async Task StartAsync()
    {
        await IdentityProviders.StartAsync();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, Settings.Port,
            listen => listen.UseHttps(https => https.ServerCertificateSelector = (_, _) => Certificates.ServerCertificate)));
        _app = builder.Build();
        _app.Use(CheckCallAsync);
        MapApi(_app);
        await _app.StartAsync();
        Url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/') + "/";
    }

    /// <summary>The CA change: the server certificate of the next CA is used, older tokens need a refresh.</summary>
    public void SwitchToNextCa()
    {
        Certificates.Active = 1;
        Tokens.Generation++;
    }

    public async ValueTask DisposeAsync()
    {
        await IdentityProviders.DisposeAsync();
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    private async Task CheckCallAsync(HttpContext context, RequestDelegate next)
    {
        if (context.Request.Path.StartsWithSegments("/api"))
        {
            var version = context.Request.Headers["Api-Version"].ToString();
            var (status, error) = Settings.InternalError ? (500, "The controller failed.")
                : !int.TryParse(version, out var number) || number < Settings.MinApiVersion || number > Settings.MaxApiVersion
                    ? (406, $"API version '{version}' is not supported (accepted: {Settings.MinApiVersion} to {Settings.MaxApiVersion}).")
                    : (0, null);
            if (error != null)
            {
                context.Response.StatusCode = status;
                await context.Response.WriteAsync(error);
                return;
            }
        }

        await next(context);
    }

    private void MapApi(WebApplication app)
    {
        app.MapGet("/api/ca", () => new CaCertificateResponse
        {
            Certificate = Certificates.CaPem(Certificates.Active),
            NextCertificate = Settings.AnnounceNextCa && Certificates.Active == 0 ? Certificates.CaPem(1) : null
        });
        app.MapGet("/api/providers/{name}", (string name) =>
            Settings.Providers.FirstOrDefault(provider => provider.Name == name) is { } found ? Results.Ok(found) : Results.NotFound());
        app.MapPost("/api/login", (LoginRequest request) => SignIn(request.ProviderData) switch
        {
            null => IdentityProviders.SendToSignIn(request.ProviderData) ?? Refused("The user name or password is not correct."),
            { Otp: not null } user => Results.Json(new OnBoardingRestErrorContract
            {
                OtpRequired = true, Username = user.Name, OtpMessage = OtpMessage(user), Message = "A second factor is required."
            }, statusCode: 412),
            var user => IssueClaims(user.Name)
        });
        app.MapPost("/api/otp/init", (LoginRequest request) =>
            SignIn(request.ProviderData) is { Otp: not null } user ? Results.Ok(Otp.Initialize(user)) : Refused("No second factor for these credentials."));
        app.MapPost("/api/otp/validate", (OtpRequest request) =>
        {
            if (SignIn(request.ProviderData) is not { Otp: not null } user)
            {
                return Refused("No second factor for these credentials.");
            }

            return OtpAnswer(user, request, () => IssueClaims(user.Name));
        });
        app.MapPost("/api/claims/refresh", (HttpContext context) =>
            Caller(context) is { } caller ? RenewClaims(caller.User, caller.TokenId) : Refused("The claims token is not valid."));
        app.MapGet("/api/entitlements", (HttpContext context) =>
        {
            if (Caller(context) is not { } caller || Settings.FindUser(caller.User) is not { } user)
            {
                return Refused("The claims token is not valid.");
            }

            lock (_seats)
            {
                if (user.Sites.Count > 0 && Settings.MaxConcurrentUsers > 0 && !_seats.Contains(user.Name) && _seats.Count >= Settings.MaxConcurrentUsers)
                {
                    return Results.Text("The user licence limit is reached.", statusCode: 402);
                }

                if (user.Sites.Count > 0)
                {
                    _seats.Add(user.Name);
                }
            }

            return Results.Ok(new EntitlementTokensResponse
            {
                EntitlementTokens = user.Sites.Select(site => Tokens.Issue(user.Name, site, Settings.TokenLifetimeSeconds)).ToList(),
                MessageOfTheDay = Settings.MessageOfTheDay,
                ClientSettings = new ControllerDefinedClientSettings { KeepMeSignedIn = Settings.KeepMeSignedIn, HelpUrl = Settings.HelpUrl },
                Gateways = Settings.Gateways.Where(gateway => user.Sites.Contains(gateway.Site)).ToList()
            });
        });
        app.MapPost("/api/vpn-certificate", (HttpContext context, VpnCertificateRequest request) => Caller(context) is { } caller
            ? Results.Ok(new VpnCertificateResponse { Certificate = Certificates.IssueVpnCertificate(caller.User, request.Password) })
            : Refused("The claims token is not valid."));
        app.MapPost("/api/token-check", (TokenCheckRequest request) => new TokenCheckResponse
        {
            NeedsRefresh = Tokens.Read(request.Token) is not { } payload || payload.GetProperty("gen").GetInt32() != Tokens.Generation
        });
        app.MapPost("/api/logout", (HttpContext context) =>
        {
            if (Caller(context) is not { } caller)
            {
                return Refused("The claims token is not valid.");
            }

            Tokens.Revoke(caller.TokenId);
            lock (_seats)
            {
                _seats.Remove(caller.User);
            }

            return Results.NoContent();
        });
        RemedyEndpoints.Map(app, this);
    }

    private ControllerUser SignIn(ProviderDataContract data)
    {
        var provider = Settings.Providers.FirstOrDefault(provider => provider.Name == data?.Name);
        return provider != null && SignInChecks.TryGetValue(provider.Type, out var check) ? check(data) : null;
    }

    /// <summary>The user and token id of the request's claims token (Bearer), or null.</summary>
    internal (string User, string TokenId)? Caller(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var payload = header.StartsWith("Bearer ") ? Tokens.Read(header["Bearer ".Length..]) : null;
        return payload is { } claims && !claims.TryGetProperty("site", out _)
            ? (claims.GetProperty("sub").GetString(), claims.GetProperty("jti").GetString())
            : null;
    }

    private IResult IssueClaims(string user) => Results.Ok(new ClaimsTokenResponse
    {
        ClaimsToken = Tokens.Issue(user, null, Settings.TokenLifetimeSeconds),
        PasswordWarning = Settings.FindUser(user)?.PasswordExpires is { } expires && expires - DateTime.UtcNow < TimeSpan.FromDays(14)
            ? new PasswordWarningContract { Message = "Your password expires soon.", Expires = expires } : null,
    });

    /// <summary>A new claims token for the user in place of the one with this id.</summary>
    internal IResult RenewClaims(string user, string tokenId)
    {
        Tokens.Revoke(tokenId);
        return IssueClaims(user);
    }

    /// <summary>The answer to a second-factor code: <paramref name="success"/>, 202 with what is still awaited, or 401.</summary>
    internal IResult OtpAnswer(ControllerUser user, OtpRequest request, Func<IResult> success) =>
        Otp.Validate(user, request, out var pending, out var error) ? success()
            : pending != null ? Results.Json(pending, statusCode: 202) : Refused(error);

    internal static IResult Refused(string message) => Results.Text(message, statusCode: 401);

    private static string OtpMessage(ControllerUser user) => user.Otp switch
    {
        "RadiusChallenge" => "RADIUS: " + RadiusChallenge.MessagePlaceholder,
        "Push" => "Confirm the sign-in on your phone.",
        "Fido2" => "Sign in with your security key.",
        _ => "Enter the code from your authenticator app."
    };
}
