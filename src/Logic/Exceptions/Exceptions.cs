using System.Security.Cryptography;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The peer speaks an API version this client does not support.
/// </summary>
public class ApiVersionIncompatibleException : Exception
{
    public ApiVersionIncompatibleException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Signing with a cached smart-card PIN failed (the cached PIN is wrong).
/// </summary>
public class CryptographicCachedPinException : CryptographicException
{
    public CryptographicCachedPinException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The controller refused the claims token.
/// </summary>
public class InvalidClaimsTokenException : Exception
{
    public InvalidClaimsTokenException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// A gateway refused the device claims.
/// </summary>
public class InvalidDeviceClaimsException : Exception
{
    public InvalidDeviceClaimsException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// The user has no entitlement to any site.
/// </summary>
public class NoEntitlementException : Exception
{
    public NoEntitlementException(string message = "No entitlement token received.")
        : base(message)
    {
    }
}

/// <summary>
/// A gateway does not know the session (it must be logged in to again).
/// </summary>
public class SessionNotFoundException : Exception
{
    public SessionNotFoundException(string message = "Session not found.")
        : base(message)
    {
    }
}
