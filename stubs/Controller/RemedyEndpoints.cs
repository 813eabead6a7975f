// Stands in for the controller's remedy service: a remedy a gateway asked for (a one-time password,
// or entering the password / signing with the certificate / signing in at the identity provider
// again, checked by the provider type's sign-in check) is answered for the session's claims token,
// and a success replaces that token.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Shared.Client.Logic.Components.Controller.Request;
using static Stubs.Controller.ControllerServer;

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

            return server.OtpAnswer(user, new OtpRequest { Otp = request.Otp, RadiusState = request.RadiusState },
                () => server.RenewClaims(user.Name, tokenId));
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
                ? server.RenewClaims(user.Name, tokenId)
                : Refused(provider.Type == "credentials" ? "The password is not correct." : "The sign-in could not be verified.");
        });
    }

    /// <summary>The user of a valid claims token in the Bearer header, and the token's id.</summary>
    private static (ControllerUser User, string TokenId)? Caller(ControllerServer server, HttpContext context) =>
        server.Caller(context) is { } caller && server.Settings.FindUser(caller.User) is { } user ? (user, caller.TokenId) : null;
}
