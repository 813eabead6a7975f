// Stands in for the signing of the controller's and the identity providers' tokens:
// header.payload.signature (base64url, HMAC-SHA256 with the signer's key), read back only when
// the signature holds and "exp" has not passed.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Stubs.Controller;

public static class SignedToken
{
    private static readonly string Header = Base64Url.EncodeToString("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8);

    public static string Sign(byte[] key, Dictionary<string, object> payload)
    {
        var body = Header + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
        return body + "." + Signature(key, body);
    }

    /// <summary>The payload of a token signed with the key that is not expired; null otherwise.</summary>
    public static JsonElement? Read(byte[] key, string token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }
            || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Signature(key, parts[0] + "." + parts[1])), Encoding.ASCII.GetBytes(parts[2])))
        {
            return null;
        }

        var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1])).RootElement.Clone();
        return payload.GetProperty("exp").GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? null : payload;
    }

    private static string Signature(byte[] key, string body) => Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(body)));
}
