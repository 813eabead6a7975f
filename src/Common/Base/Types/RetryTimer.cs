namespace Shared.Base.Types;

/// <summary>
/// A timer that a polling caller asks whether it may act (<see cref="HasTimedOut"/>).
/// Its <see cref="TimeoutBehavior"/> is its state:
/// <list type="bullet">
/// <item>Inactive: idle; HasTimedOut is true at once.</item>
/// <item>Normal: idle; the first HasTimedOut starts a countdown (and is false), so a periodic timer fires one interval later.</item>
/// <item>Running: a countdown started by RestartTimer(time, Normal) or by that first check; HasTimedOut is true once the interval plus the buffer has passed.</item>
/// <item>ForceNeverTimeout: HasTimedOut is always false.</item>
/// </list>
/// Reset returns the timer to the behavior it was created with, without buffer.
/// </summary>
public class RetryTimer
{
    public enum Behavior
    {
        Inactive,
        Normal,
        Running,
        ForceNeverTimeout
    }

    private readonly int _seconds;
    private readonly Behavior _initialBehavior;
    private DateTime _start;
    private TimeSpan _interval;
    private TimeSpan _buffer;

    public RetryTimer(int seconds, Behavior behavior)
    {
        _seconds = seconds;
        _initialBehavior = behavior;
        TimeoutBehavior = behavior;
    }

    public Behavior TimeoutBehavior { get; set; }

    public bool HasTimedOut(Time time)
    {
        switch (TimeoutBehavior)
        {
            case Behavior.Inactive:
                return true;
            case Behavior.Normal:
                Start(time);
                return false;
            case Behavior.Running:
                return time.Value >= Deadline;
            default:
                return false;
        }
    }

    /// <summary>
    /// Starts a new countdown from <paramref name="time"/> (Normal), or puts the timer in the given state.
    /// </summary>
    public void RestartTimer(Time time, Behavior behavior = Behavior.Normal)
    {
        if (behavior is Behavior.Normal or Behavior.Running)
        {
            Start(time);
        }
        else
        {
            TimeoutBehavior = behavior;
        }
    }

    public virtual void Reset()
    {
        TimeoutBehavior = _initialBehavior;
        _buffer = TimeSpan.Zero;
    }

    /// <summary>
    /// How long from <paramref name="time"/> until the timer has passed (times out): zero once it has.
    /// </summary>
    public TimeSpan TimePassed(Time time)
    {
        return TimeoutBehavior switch
        {
            Behavior.Inactive => TimeSpan.Zero,
            Behavior.Normal => TimeSpan.FromSeconds(_seconds) + _buffer,
            Behavior.Running => Deadline > time.Value ? Deadline - time.Value : TimeSpan.Zero,
            _ => TimeSpan.MaxValue
        };
    }

    /// <summary>
    /// Lengthens the current or next countdown by <paramref name="seconds"/> until the next Reset.
    /// </summary>
    public void AddTimeoutBuffer(int seconds)
    {
        _buffer += TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// The interval of the countdown being started.
    /// </summary>
    protected virtual int NextIntervalSeconds() => _seconds;

    private DateTime Deadline => _start + _interval + _buffer;

    private void Start(Time time)
    {
        _start = time.Value;
        _interval = TimeSpan.FromSeconds(NextIntervalSeconds());
        TimeoutBehavior = Behavior.Running;
    }
}
