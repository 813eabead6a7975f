namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A gateway refused the claims token as invalid.
/// </summary>
public class ClaimsTokenInvalidException : Exception
{
    public ClaimsTokenInvalidException(string tokenId, string message)
        : base(message)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}

/// <summary>
/// A gateway asks for a new claims token.
/// </summary>
public class NewClaimsTokenRequiredException : Exception
{
    public NewClaimsTokenRequiredException(string tokenId, string message)
        : base(message)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}

/// <summary>
/// A gateway asks for a new entitlement token.
/// </summary>
public class NewEntitlementTokenRequiredException : Exception
{
    public NewEntitlementTokenRequiredException(string tokenId, string message)
        : base(message)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}
