using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Shared.Http.Exceptions;

/// <summary>
/// An HTTP request answered with an error status.
/// </summary>
public class HttpException : Exception
{
    public HttpException(int statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

/// <summary>HTTP 303.</summary>
public class HttpSeeOtherException : HttpException
{
    public HttpSeeOtherException(string message) : base(303, message)
    {
    }
}

/// <summary>HTTP 401.</summary>
public class HttpUnauthorizedException : HttpException
{
    public HttpUnauthorizedException(string message) : base(401, message)
    {
    }
}

/// <summary>HTTP 402: the user license limit is reached.</summary>
public class HttpLicenseException : HttpException
{
    public HttpLicenseException(string message) : base(402, message)
    {
    }
}

/// <summary>HTTP 406: the API version is not accepted.</summary>
public class HttpNotAcceptableException : HttpException
{
    public HttpNotAcceptableException(string message) : base(406, message)
    {
    }
}

/// <summary>HTTP 412 with the controller's on-boarding body.</summary>
public class HttpPreconditionFailedException : HttpException
{
    public HttpPreconditionFailedException(string body, string message = "Precondition failed.") : base(412, message)
    {
        Body = body;
    }

    public string Body { get; }
}

/// <summary>HTTP 412 while renewing a sign-in: a second factor is needed.</summary>
public class HttpMultiFactorAuthenticationNeeded : HttpException
{
    public HttpMultiFactorAuthenticationNeeded(OnBoardingRestErrorContract onBoardingRestErrorContract, string message = "Multi-factor authentication needed.")
        : base(412, message)
    {
        OnBoardingRestErrorContract = onBoardingRestErrorContract;
    }

    public OnBoardingRestErrorContract OnBoardingRestErrorContract { get; }
}

/// <summary>HTTP 500.</summary>
public class HttpInternalServerError : HttpException
{
    public HttpInternalServerError(string message) : base(500, message)
    {
    }
}
