namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The controller asks for an on-boarding one-time password before the login can finish.
/// </summary>
public class OnBoardingOtpException : Exception
{
    public OnBoardingOtpException()
        : base("On-boarding one-time password required.")
    {
    }

    public string OtpMessage { get; init; }

    public string Username { get; init; }
}
