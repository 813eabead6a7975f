// Stands in for the controller's second-factor services: TOTP (RFC 6238), a RADIUS server with
// challenges and re-challenges, push approvals from the user's phone, and FIDO2 assertions
// (ECDSA P-256 over the challenge, checked with the registered public key).
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Request;

namespace Stubs.Controller;

/// <summary>
/// Keeps second-factor state per user name behind one lock: Initialize seeds a round and Validate
/// checks the answer against it. TOTP accepts the code of the previous, current or next 30-second
/// step and marks the user enrolled, after which Initialize no longer sends the secret. RADIUS
/// walks through the user's RadiusCodes one per round, each round with a new state, and returns a
/// pending challenge until the last code. A push stays pending until ApprovePush and fails after 60
/// seconds. A FIDO2 challenge is used once, and the first valid assertion registers the key.
/// </summary>
public class OtpChecks
{
    private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private const int PushTimeoutSeconds = 60;
    private readonly object _lock = new();
    private readonly HashSet<string> _totpEnrolled = [];
    private readonly Dictionary<string, (string State, int Round)> _radius = new();
    private readonly Dictionary<string, DateTime> _pushes = new();
    private readonly HashSet<string> _approvedPushes = [];
    private readonly Dictionary<string, string> _fido2Challenges = new();

    /// <summary>The 6-digit TOTP code (HMAC-SHA1, 30 s steps) of a base32 secret at a time.</summary>
    public static string Totp(string secret, DateTimeOffset time)
    {
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, time.ToUnixTimeSeconds() / 30);
        var hash = HMACSHA1.HashData(FromBase32(secret), counter);
        var value = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0f)) & 0x7fffffff;
        return (value % 1_000_000).ToString("D6");
    }

    /// <summary>What the user's second factor needs now (the seed of the on-boarding).</summary>
    public OtpInitializationResponseContract Initialize(ControllerUser user)
    {
        lock (_lock)
        {
            switch (user.Otp)
            {
                case "Secret" when !_totpEnrolled.Contains(user.Name):
                    return new() { Type = "Secret", Secret = user.TotpSecret, InputType = "numeric",
                        OtpAuthUrl = $"otpauth://totp/StandIn:{user.Name}?secret={user.TotpSecret}&issuer=StandIn" };
                case "RadiusChallenge":
                    if (!_radius.TryGetValue(user.Name, out var challenge))
                    {
                        _radius[user.Name] = challenge = (NewId(), 0);
                    }

                    return RadiusChallenge(challenge);
                case "Push":
                    return new() { Type = "Push", Timeout = PushTimeoutSeconds };
                case "Fido2":
                    _fido2Challenges[user.Name] = NewId();
                    return new() { Type = "Fido2", Challenge = _fido2Challenges[user.Name], IsRegistrationFlow = user.Fido2PublicKey == null };
                default:
                    return new() { InputType = "numeric" };
            }
        }
    }

    /// <summary>
    /// True when the code proves the user. Otherwise <paramref name="pending"/> says what is still
    /// awaited (a push, a new RADIUS challenge) or <paramref name="error"/> why it was refused.
    /// </summary>
    public bool Validate(ControllerUser user, OtpRequest request, out OtpInitializationResponseContract pending, out string error)
    {
        pending = null;
        error = "The one-time password is not correct.";
        var code = request.Otp ?? "";
        lock (_lock)
        {
            switch (user.Otp)
            {
                case "Secret":
                    var now = DateTimeOffset.UtcNow;
                    var valid = new[] { -30, 0, 30 }.Any(step => Totp(user.TotpSecret, now.AddSeconds(step)) == code);
                    if (valid)
                    {
                        _totpEnrolled.Add(user.Name);
                    }

                    return valid;
                case "RadiusChallenge":
                    if (!_radius.TryGetValue(user.Name, out var challenge) || challenge.State != request.RadiusState
                        || challenge.Round >= user.RadiusCodes.Count || user.RadiusCodes[challenge.Round] != code)
                    {
                        return false;
                    }

                    if (challenge.Round + 1 < user.RadiusCodes.Count)
                    {
                        _radius[user.Name] = (NewId(), challenge.Round + 1);
                        pending = RadiusChallenge(_radius[user.Name]);
                        return false;
                    }

                    return _radius.Remove(user.Name);
                case "Push":
                    if (_approvedPushes.Remove(user.Name))
                    {
                        return _pushes.Remove(user.Name);
                    }

                    _pushes.TryAdd(user.Name, DateTime.UtcNow);
                    if (DateTime.UtcNow - _pushes[user.Name] > TimeSpan.FromSeconds(PushTimeoutSeconds))
                    {
                        _pushes.Remove(user.Name);
                        error = "The sign-in was not confirmed in time.";
                        return false;
                    }

                    pending = new() { Type = "Push", Timeout = PushTimeoutSeconds };
                    return false;
                case "Fido2":
                    error = "The security key's answer is not valid.";
                    return _fido2Challenges.Remove(user.Name, out var expected) && CheckAssertion(user, code, expected);
                default:
                    return false;
            }
        }
    }

    /// <summary>The user confirms the sign-in on the phone; false while no push is waiting.</summary>
    public bool ApprovePush(string user)
    {
        lock (_lock)
        {
            return _pushes.ContainsKey(user) && _approvedPushes.Add(user);
        }
    }

    /// <summary>Checks the assertion JSON {publicKey, challenge, signature}; the first one registers the key.</summary>
    private static bool CheckAssertion(ControllerUser user, string assertion, string expectedChallenge)
    {
        try
        {
            var answer = JsonDocument.Parse(assertion).RootElement;
            var publicKey = answer.GetProperty("publicKey").GetString();
            var challenge = answer.GetProperty("challenge").GetString();
            if (challenge != expectedChallenge || (user.Fido2PublicKey != null && user.Fido2PublicKey != publicKey))
            {
                return false;
            }

            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (!key.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String(answer.GetProperty("signature").GetString()), HashAlgorithmName.SHA256))
            {
                return false;
            }

            user.Fido2PublicKey ??= publicKey;
            return true;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or FormatException or CryptographicException or InvalidOperationException)
        {
            return false;
        }
    }

    private static OtpInitializationResponseContract RadiusChallenge((string State, int Round) challenge) => new()
    {
        Type = "RadiusChallenge", State = challenge.State, Timeout = 60, InputType = "numeric",
        ResponseMessage = $"Enter code {challenge.Round + 1} from your token."
    };

    private static string NewId() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

    private static byte[] FromBase32(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text.TrimEnd('=').ToUpperInvariant())
        {
            buffer = (buffer << 5) | Base32.IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
            }
        }

        return bytes.ToArray();
    }
}
