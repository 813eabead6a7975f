using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// An error whose message is meant for the user, with an optional extra line (e.g. a RADIUS reply).
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message, int code = 0)
        : this(message, code, null, null)
    {
    }

    public ErrorMessageException(string message, string extraMessage)
        : this(message, 0, extraMessage, null)
    {
    }

    protected ErrorMessageException(string message, int code, string extraMessage, Exception innerException)
        : base(message, innerException)
    {
        ErrorMessage = new ErrorMessage(message, code);
        ExtraErrorMessage = extraMessage == null ? null : new ErrorMessage(extraMessage);
    }

    public ErrorMessage ErrorMessage { get; }

    public ErrorMessage ExtraErrorMessage { get; }
}
