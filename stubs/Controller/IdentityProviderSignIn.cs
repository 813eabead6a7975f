// Stands in for the identity providers the controller trusts: a separate host (plain HTTP on
// 127.0.0.1, free port) with a SAML sign-in page and OIDC authorize and token endpoints (code with
// PKCE S256, refresh-token grant). It signs the configured user (ControllerSettings.SignInUser; none
// refuses the sign-in) in at once and sends the browser back to the client's loopback callback.
// Its tokens (SignedToken), codes and refresh tokens are checked again
// when the client signs in to the controller (the "saml" and "oidc" sign-in checks).
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Stubs.Controller;

/// <summary>
/// Runs a second Kestrel host whose SAML page and OIDC endpoints sign in SignInUser at once and
/// redirect to an http loopback callback. Its tokens are signed with a random key that is new for
/// each instance. The constructor adds the "saml" and "oidc" checks to the server, and StartAsync
/// fills in missing provider URLs, so it must run before any sign-in. A code lasts one minute and
/// is removed on use. A refresh token keeps its grant, and the "oidc" check accepts it too.
/// </summary>
public sealed class IdentityProviderSignIn : IAsyncDisposable
{
    private const int TokenSeconds = 300;
    private readonly ControllerServer _server;
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, Grant> _codes = new();
    private readonly ConcurrentDictionary<string, Grant> _refreshTokens = new();
    private WebApplication _app;

    public IdentityProviderSignIn(ControllerServer server)
    {
        _server = server;
        server.SignInChecks["saml"] = data => Check(data, "saml", provider => provider.Name);
        server.SignInChecks["oidc"] = data => Check(data, "oidc", provider => provider.ClientId);
    }

    /// <summary>Base URL, e.g. http://127.0.0.1:12345/ (set by StartAsync).</summary>
    public string Url { get; private set; }

    /// <summary>Starts the host and fills in the sign-in URLs the SAML and OIDC providers lack.</summary>
    public async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        _app = builder.Build();
        _app.MapGet("/saml/{name}", SamlSignIn);
        _app.MapGet("/oidc/authorize", Authorize);
        _app.MapPost("/oidc/token", TokenAsync);
        await _app.StartAsync();
        Url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/') + "/";
        foreach (var provider in _server.Settings.Providers)
        {
            if (provider.Type == "saml")
            {
                provider.RedirectUrl ??= Url + "saml/" + Uri.EscapeDataString(provider.Name);
            }
            else if (provider.Type == "oidc")
            {
                provider.AuthorizationEndpoint ??= Url + "oidc/authorize";
                provider.TokenEndpoint ??= Url + "oidc/token";
            }
        }
    }

    /// <summary>303 to the identity provider for a SAML or OIDC sign-in that brings no token; null otherwise.</summary>
    public IResult SendToSignIn(ProviderDataContract data) =>
        string.IsNullOrEmpty(data?.Token) && string.IsNullOrEmpty(data?.RefreshToken)
        && _server.Settings.Providers.FirstOrDefault(p => p.Name == data?.Name && p.Type is "saml" or "oidc") is { } provider
            ? Results.Text(provider.RedirectUrl ?? provider.AuthorizationEndpoint, statusCode: 303)
            : null;

    public async ValueTask DisposeAsync()
    {
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }

    private IResult SamlSignIn(string name, HttpRequest request)
    {
        var callback = request.Query["callback"].ToString();
        if (!IsLoopback(callback) || !Providers("saml", name).Any())
        {
            return Results.BadRequest("Unknown service provider or callback.");
        }

        var answer = new Dictionary<string, string> { ["RelayState"] = request.Query["RelayState"] };
        if (_server.Settings.SignInUser is { } user)
        {
            // The SAML answer here is a SignedToken carried in the redirect's query, unlike SAML,
            // whose response is a signed XML document delivered by POST or artifact binding rather
            // than by redirect.
            answer["SAMLResponse"] = Issue(user, name);
        }
        else
        {
            answer["error"] = "access_denied";
        }

        return Results.Redirect(QueryHelpers.AddQueryString(callback, answer));
    }

    private IResult Authorize(HttpRequest request)
    {
        string Query(string name) => request.Query[name].ToString();
        var (clientId, redirectUri) = (Query("client_id"), Query("redirect_uri"));
        if (!IsLoopback(redirectUri) || !Providers("oidc", null).Any(p => p.ClientId == clientId))
        {
            return Results.BadRequest("Unknown client or redirect URI.");
        }

        var answer = new Dictionary<string, string> { ["state"] = Query("state") };
        if (Query("response_type") != "code" || Query("code_challenge_method") != "S256" || Query("code_challenge") == "")
        {
            answer["error"] = "invalid_request";
        }
        else if (_server.Settings.SignInUser is not { } user)
        {
            answer["error"] = "access_denied";
        }
        else
        {
            answer["code"] = NewId();
            _codes[answer["code"]] = new Grant(user, clientId, redirectUri, Query("code_challenge"), DateTime.UtcNow.AddMinutes(1));
        }

        return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, answer));
    }

    private async Task<IResult> TokenAsync(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        string Form(string name) => form[name].ToString();
        var grant = Form("grant_type") switch
        {
            "authorization_code" when _codes.TryRemove(Form("code"), out var code) && code.Expires > DateTime.UtcNow
                && code.RedirectUri == Form("redirect_uri") && code.Challenge == Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(Form("code_verifier")))) => code,
            "refresh_token" when _refreshTokens.TryGetValue(Form("refresh_token"), out var refresh) => refresh,
            _ => null
        };
        // An unknown grant_type also gets invalid_grant here, where OAuth 2.0 answers
        // unsupported_grant_type.
        if (grant == null || grant.ClientId != Form("client_id"))
        {
            return Results.Json(new Dictionary<string, string> { ["error"] = "invalid_grant" }, statusCode: 400);
        }

        var refreshToken = Form("grant_type") == "refresh_token" ? Form("refresh_token") : NewId();
        _refreshTokens[refreshToken] = grant;
        return Results.Json(new Dictionary<string, object>
        {
            ["token_type"] = "Bearer", ["expires_in"] = TokenSeconds, ["refresh_token"] = refreshToken,
            ["id_token"] = Issue(grant.User, grant.ClientId), ["access_token"] = Issue(grant.User, "access")
        });
    }

    /// <summary>The controller user an ID token / SAML token (audience: client id / provider name) or an OIDC refresh token proves.</summary>
    private ControllerUser Check(ProviderDataContract data, string type, Func<ProviderNameObject, string> audience)
    {
        var providers = Providers(type, data.Name).ToList();
        var name = Read(data.Token) is { } token && providers.Any(p => audience(p) == token.Audience) ? token.User
            : type == "oidc" && data.RefreshToken != null && _refreshTokens.TryGetValue(data.RefreshToken, out var grant)
              && providers.Any(p => p.ClientId == grant.ClientId) ? grant.User : null;
        return name == null ? null : _server.Settings.FindUser(name);
    }

    private IEnumerable<ProviderNameObject> Providers(string type, string name) =>
        _server.Settings.Providers.Where(p => p.Type == type && (name == null || p.Name == name));

    private string Issue(string user, string audience) => SignedToken.Sign(_key, new Dictionary<string, object>
    {
        ["jti"] = NewId(), ["aud"] = audience, ["sub"] = user, ["preferred_username"] = user,
        ["exp"] = DateTimeOffset.UtcNow.AddSeconds(TokenSeconds).ToUnixTimeSeconds()
    });

    /// <summary>Audience and user of an unexpired token signed here; null otherwise.</summary>
    private (string Audience, string User)? Read(string token) =>
        SignedToken.Read(_key, token) is { } payload ? (payload.GetProperty("aud").GetString(), payload.GetProperty("sub").GetString()) : null;

    private static bool IsLoopback(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "http" && uri.IsLoopback;

    private static string NewId() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

    private sealed record Grant(string User, string ClientId, string RedirectUri, string Challenge, DateTime Expires);
}
