namespace Shared.Communication;

public static class CommunicationHelper
{
    public const int DefaultTimeoutMilliseconds = 10000;

    /// <summary>
    /// A token source that cancels itself after the given timeout (default 10 seconds).
    /// </summary>
    public static CancellationTokenSource GetTimeoutTokenSource(int? timeoutMilliseconds = null)
    {
        return new CancellationTokenSource(timeoutMilliseconds ?? DefaultTimeoutMilliseconds);
    }
}
