namespace Shared.Base.Types;

/// <summary>
/// A point in time, as handed to the timers on each tick.
/// </summary>
public readonly struct Time
{
    public Time(DateTime value)
    {
        Value = value;
    }

    public DateTime Value { get; }

    public static Time Now => new(DateTime.UtcNow);
}
