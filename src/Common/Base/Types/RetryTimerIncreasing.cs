namespace Shared.Base.Types;

/// <summary>
/// A retry timer whose interval doubles on each start, from the minimum up to the maximum;
/// Reset brings it back to the minimum.
/// </summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly int _minSeconds;
    private readonly int _maxSeconds;
    private int _nextSeconds;

    public RetryTimerIncreasing(int minSeconds, int maxSeconds, Behavior behavior)
        : base(minSeconds, behavior)
    {
        _minSeconds = minSeconds;
        _maxSeconds = maxSeconds;
        _nextSeconds = minSeconds;
    }

    public override void Reset()
    {
        base.Reset();
        _nextSeconds = _minSeconds;
    }

    protected override int NextIntervalSeconds()
    {
        var seconds = _nextSeconds;
        _nextSeconds = Math.Min(Math.Max(_nextSeconds * 2, 1), _maxSeconds);
        return seconds;
    }
}
