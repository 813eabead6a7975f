namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The login after an on-boarding one-time password failed.
/// </summary>
public class OnBoardingLoginException : Exception
{
    public OnBoardingLoginException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// The RADIUS server asks for a new challenge; <see cref="ExtraMessage"/> is its reply text.
/// </summary>
public class RadiusReinitializeException : Exception
{
    public RadiusReinitializeException(string extraMessage)
        : base("RADIUS challenge must be initialized again.")
    {
        ExtraMessage = extraMessage;
    }

    public string ExtraMessage { get; }
}
