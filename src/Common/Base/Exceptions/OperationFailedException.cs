namespace Shared.Base.Exceptions;

/// <summary>
/// An operation could not be completed.
/// </summary>
public class OperationFailedException : Exception
{
    public OperationFailedException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}
