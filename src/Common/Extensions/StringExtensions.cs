using System.Security;

namespace Shared.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// A read-only SecureString with the characters of <paramref name="value"/> (empty for null).
    /// </summary>
    public static SecureString ToSecureString(this string value)
    {
        var secure = new SecureString();
        foreach (var c in value ?? "")
        {
            secure.AppendChar(c);
        }

        secure.MakeReadOnly();
        return secure;
    }
}
