namespace Shared.Debug;

public static class CallerLogExtensions
{
    /// <summary>
    /// The log text of <paramref name="message"/> prefixed with the caller's debug name.
    /// </summary>
    public static string CreateCallerLog(this string debugName, string message)
    {
        return $"[{debugName}] {message}";
    }
}
