// Stands in for one site's gateway behind the VPN driver: answers the client's control-channel
// messages (login, update-tokens, unreachable-sites) after checking the tokens it is given.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Stubs.VpnDriver;

/// <summary>The gateway's session of the client: the ids of the tokens it holds.</summary>
public record GatewaySession(string User, string ClaimsTokenId, string EntitlementTokenId, string DeviceClaimsTokenId);

public class GatewayStandIn(string siteId, VpnDriverStandInSettings settings)
{
    private readonly List<string> _messages = [];

    public GatewaySession Session { get; private set; }

    public IReadOnlyList<string> UnreachableSites { get; private set; }

    /// <summary>The types of the messages received, in order.</summary>
    public IReadOnlyList<string> Messages { get { lock (this) return _messages.ToList(); } }

    public void DropSession() { lock (this) Session = null; }

    /// <summary>The answer to a message (a "result"), or null when none is due.</summary>
    public Dictionary<string, object> Handle(JsonElement message)
    {
        lock (this)
        {
            var type = Text(message, "type");
            _messages.Add(type);
            switch (type)
            {
                case "unreachable-sites":
                    UnreachableSites = message.GetProperty("sites").EnumerateArray().Select(site => site.GetString()).ToList();
                    return null;
                case "login":
                    var version = message.TryGetProperty("api-version", out var v) && v.TryGetInt32(out var n) ? n : 0;
                    return version != settings.ApiVersion
                        ? Error("api-version-incompatible", null, $"API version {version} is not supported; this gateway speaks {settings.ApiVersion}.")
                        : Apply(message, new GatewaySession(null, null, null, null), login: true);
                case "update-tokens":
                    return Session == null ? Error("session-not-found", null, "No session for this client.") : Apply(message, Session, login: false);
                default:
                    return Error("unknown-message", null, $"Unknown message type '{type}'.");
            }
        }
    }

    /// <summary>Checks the tokens given (a login needs claims and entitlement) and keeps them in the session.</summary>
    private Dictionary<string, object> Apply(JsonElement message, GatewaySession session, bool login)
    {
        string claims = Text(message, "claims-token"), entitlement = Text(message, "entitlement-token"), device = Text(message, "device-claims-token");
        if (claims != null || login)
        {
            var payload = Payload(claims, settings.TokenKey);
            if (payload == null)
            {
                return Error("claims-token-invalid", Text(Payload(claims, null), "jti"), "The claims token is not valid.");
            }

            if (Expired(payload.Value))
            {
                return Error("new-claims-token-required", Text(payload, "jti"), "The claims token has expired.");
            }

            session = session with { User = Text(payload, "sub"), ClaimsTokenId = Text(payload, "jti") };
        }

        if (entitlement == null && login)
        {
            return new Dictionary<string, object> { ["type"] = "result", ["ok"] = false, ["message"] = "No entitlement token." };
        }

        if (entitlement != null)
        {
            var payload = Payload(entitlement, settings.TokenKey);
            if (payload == null || Text(payload, "site") != siteId || Expired(payload.Value))
            {
                return Error("new-entitlement-token-required", Text(Payload(entitlement, null), "jti"), $"The entitlement token is not valid for site '{siteId}'.");
            }

            session = session with { EntitlementTokenId = Text(payload, "jti") };
        }

        if (device != null)
        {
            var payload = Payload(device, null);
            if (payload == null || Expired(payload.Value))
            {
                return Error("invalid-device-claims", null, "The device claims are not valid.");
            }

            session = session with { DeviceClaimsTokenId = Text(payload, "jti") };
        }

        Session = session;
        return new Dictionary<string, object> { ["type"] = "result", ["ok"] = true };
    }

    private static Dictionary<string, object> Error(string error, string tokenId, string message) =>
        new() { ["type"] = "result", ["ok"] = false, ["error"] = error, ["token-id"] = tokenId, ["message"] = message };

    private static bool Expired(JsonElement payload) =>
        !payload.TryGetProperty("exp", out var exp) || !exp.TryGetInt64(out var seconds) || seconds < DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static string Text(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// The payload of token text <c>header.payload.signature</c> (base64url); null when malformed, or
    /// when a key is given and the signature is not base64url(HMAC-SHA256(key, header.payload)).
    /// </summary>
    private static JsonElement? Payload(string token, byte[] key)
    {
        var parts = token?.Split('.');
        try
        {
            if (parts is not { Length: 3 } || (key != null && parts[2] != Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}")))))
            {
                return null;
            }

            using var document = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }
}
