/*
 * Each level method funnels into Write, which drops messages below Level or with no path, builds
 * one line with the local time and the level name in upper case, and appends it under a
 * process-wide lock after creating the folder; I/O and access errors are swallowed.
 */
namespace Shared.Debug;

/// <summary>
/// Appends timestamped lines at or above <see cref="Level"/> to <see cref="LogFilePath"/>.
/// </summary>
public static class Log
{
    private static readonly object FileLock = new();

    /// <summary>
    /// The log file; null writes nothing.
    /// </summary>
    public static string LogFilePath { get; set; } = Path.Combine(Path.GetTempPath(), "Shared.Client.Logic", "client.log");

    public static LogLevel Level { get; set; } = LogLevel.Info;

    public static bool IsDebugEnabled => Level <= LogLevel.Debug;

    public static void Trace(string message) => Write(LogLevel.Trace, message);

    public static void Debug(string message) => Write(LogLevel.Debug, message);

    public static void Info(string message) => Write(LogLevel.Info, message);

    public static void Warn(string message) => Write(LogLevel.Warn, message);

    public static void Error(string message) => Write(LogLevel.Error, message);

    private static void Write(LogLevel level, string message)
    {
        // Read once, so the check and the append use the same path even if the property is changed
        // meanwhile.
        var path = LogFilePath;
        if (level < Level || string.IsNullOrEmpty(path))
        {
            return;
        }

        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}{Environment.NewLine}";
        lock (FileLock)
        {
            try
            {
                // GetFullPath lets a bare file name resolve to the working directory instead of an
                // empty folder name.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.AppendAllText(path, line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Logging never breaks the caller.
            }
        }
    }
}
