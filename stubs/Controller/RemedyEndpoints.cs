// Stands in for the controller's remedy service: a remedy a gateway asked for (a one-time password,
// or entering the password / signing with the certificate / signing in at the identity provider
// again, checked by the provider type's sign-in check) is answered for the session's claims token,
// and a success replaces that token.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Shared.Client.Logic.Components.Controller.Request;
using Shared.Client.Logic.Components.Controller.Response;

namespace Stubs.Controller;

public static class RemedyEndpoints
{
    public static void Map(WebApplication app, ControllerServer server)
    {
        app.MapGet("/api/remedy/providers/{id:guid}", (Guid id) =>
            server.Settings.Providers.FirstOrDefault(provider => provider.Id == id) is { } found ? Results.Ok(found) : Results.NotFound());
        app.MapPost("/api/remedy/otp/init", (HttpContext context) =>
            Caller(server, context) is ({ Otp: not null } user, _) ? Results.Ok(server.Otp.Initialize(user)) : Refused("No second factor for this session."));
        app.MapPost("/api/remedy/otp/validate", (HttpContext context, RemedyRequest request) =>
        {
            if (Caller(server, context) is not ({ Otp: not null } user, var tokenId))
            {
                return Refused("No second factor for this session.");
            }

            if (server.Otp.Validate(user, new OtpRequest { Otp = request.Otp, RadiusState = request.RadiusState }, out var pending, out var error))
            {
                return Replace(server, user, tokenId);
            }

            return pending != null ? Results.Json(pending, statusCode: 202) : Refused(error);
        });
        app.MapPost("/api/remedy/password", (HttpContext context, RemedyRequest request) =>
        {
            var data = request.ProviderData;
            var provider = server.Settings.Providers.FirstOrDefault(provider =>
                request.ProviderId == Guid.Empty ? provider.Type == data?.Type : provider.Id == request.ProviderId);
            if (Caller(server, context) is not ({ } user, var tokenId) || provider == null || data == null
                || !server.SignInChecks.TryGetValue(provider.Type, out var check))
            {
                return Refused("The remedy is not valid for this session.");
            }

            (data.Type, data.Name, data.Username) = (provider.Type, provider.Name, data.Username ?? user.Name);
            return check(data)?.Name == user.Name
                ? Replace(server, user, tokenId)
                : Refused(provider.Type == "credentials" ? "The password is not correct." : "The sign-in could not be verified.");
        });
    }

    /// <summary>The user of a valid claims token in the Bearer header, and the token's id.</summary>
    private static (ControllerUser User, string TokenId)? Caller(ControllerServer server, HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ") || server.Tokens.Read(header["Bearer ".Length..]) is not { } claims || claims.TryGetProperty("site", out _))
        {
            return null;
        }

        var name = claims.GetProperty("sub").GetString();
        return server.Settings.Users.FirstOrDefault(user => user.Name == name) is { } found ? (found, claims.GetProperty("jti").GetString()) : null;
    }

    private static IResult Replace(ControllerServer server, ControllerUser user, string tokenId)
    {
        server.Tokens.Revoke(tokenId);
        return Results.Ok(new ClaimsTokenResponse { ClaimsToken = server.Tokens.Issue(user.Name, null, server.Settings.TokenLifetimeSeconds) });
    }

    private static IResult Refused(string message) => Results.Text(message, statusCode: 401);
}
