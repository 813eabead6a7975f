/*
 * Declaration order sets severity; Log compares levels numerically, Trace lowest.
 */
namespace Shared.Debug;

public enum LogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Error
}
