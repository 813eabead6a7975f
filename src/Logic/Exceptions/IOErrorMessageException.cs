namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A user-facing error caused by a failed connection or request; <see cref="Exception"/> is the failure behind it.
/// </summary>
public class IOErrorMessageException : ErrorMessageException
{
    public IOErrorMessageException(string message, Exception exception = null)
        : base(message, 0, null, exception)
    {
    }

    public Exception Exception => InnerException;
}
