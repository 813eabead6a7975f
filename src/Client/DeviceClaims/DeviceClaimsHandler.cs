using System.Buffers.Text;
using System.Text;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Keeps the device's claims (system information and the reasons the user gave) and issues a new
/// device-claims token on each change. The token is made here, in the token text format
/// (<c>header.payload.signature</c>, base64url, unsigned): the payload carries <c>jti</c>, <c>exp</c>
/// and the claims under <c>claims</c>.
/// </summary>
public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer, ISystemInformationProvider
{
    /// <summary>How long an issued device-claims token is valid.</summary>
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(24);

    private readonly object _lock = new();
    private readonly Dictionary<string, object> _claims = new();

    public event Action<DeviceClaimsToken> DeviceClaimsUpdated;

    /// <summary>Null until the first claim is set.</summary>
    public DeviceClaimsToken DeviceClaimsToken { get; private set; }

    public void AddReasonClaim(string claimSuffix, string reason)
    {
        Update(claims => claims[$"reason.{claimSuffix}"] = reason);
    }

    public void SetWebInformation(string locale, string os, string deviceId, object browser)
    {
        Update(claims =>
        {
            claims["locale"] = locale;
            claims["os"] = os;
            claims["device-id"] = deviceId;
            claims["browser"] = browser;
        });
    }

    private void Update(Action<Dictionary<string, object>> change)
    {
        DeviceClaimsToken token;
        lock (_lock)
        {
            change(_claims);
            var payload = new Dictionary<string, object>
            {
                ["jti"] = Guid.NewGuid().ToString("N"),
                ["exp"] = DateTimeOffset.UtcNow.Add(TokenLifetime).ToUnixTimeSeconds(),
                ["claims"] = _claims,
            };
            token = DeviceClaimsToken = new DeviceClaimsToken($"{Encode("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{Encode(Serializer.ToJson(payload))}.");
        }

        DeviceClaimsUpdated?.Invoke(token);
    }

    private static string Encode(string text) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(text));
}
