/*
 * Checks RetryTimer and RetryTimerIncreasing at fixed instants built from T0, so no result depends
 * on the wall clock. The behavior given at construction or at RestartTimer decides whether
 * HasTimedOut passes at once or counts down. Reset returns a timer to how it started. TimePassed
 * reports the time left until the timeout, not the time elapsed.
 */
using Shared.Base.Types;
using Xunit;
using static Shared.Base.Types.RetryTimer.Behavior;

namespace Shared.Client.Logic.Tests;

public class RetryTimerTests
{
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// At(s) is T0 plus s seconds.
    /// </summary>
    private static Time At(double seconds) => new(T0.AddSeconds(seconds));

    [Fact]
    public void InactiveTimerPassesAtOnceUntilRestartedAndAgainAfterReset()
    {
        // Inactive passes at once. After a Normal restart at 0 with a 5 s interval, the timer is
        // not timed out at 4.9 and is timed out at exactly 5.
        var timer = new RetryTimer(5, Inactive);
        Assert.True(timer.HasTimedOut(At(0)));

        timer.RestartTimer(At(0), Normal);
        Assert.False(timer.HasTimedOut(At(4.9)));
        Assert.True(timer.HasTimedOut(At(5)));

        timer.RestartTimer(At(10));
        // Reset after a restart makes the timer pass at once again.
        timer.Reset();
        Assert.True(timer.HasTimedOut(At(10)));
    }

    [Fact]
    public void IncreasingIntervalGrowsToMaxAndResetBringsBackMin()
    {
        // Intervals double from the minimum 1 up to the maximum 5, giving 1, 2, 4, then 8 capped
        // to 5. Right after a restart, TimePassed equals the whole interval.
        var timer = new RetryTimerIncreasing(1, 5, Inactive);
        var intervals = new List<double>();
        for (var i = 0; i < 5; i++)
        {
            timer.RestartTimer(At(i * 10));
            intervals.Add(timer.TimePassed(At(i * 10)).TotalSeconds);
        }

        Assert.Equal([1, 2, 4, 5, 5], intervals);

        // After Reset the interval is back to 1, so a restart at 100 times out at 101 but not at
        // 100.5.
        timer.Reset();
        timer.RestartTimer(At(100));
        Assert.False(timer.HasTimedOut(At(100.5)));
        Assert.True(timer.HasTimedOut(At(101)));
    }

    [Fact]
    public void NormalTimerIsPeriodicFromItsFirstCheck()
    {
        // Normal starts counting at its first check. A check at 0 starts the count and 10 times
        // out. After Reset the check at 11 starts a new count, so 21 times out.
        var timer = new RetryTimer(10, Normal);
        Assert.False(timer.HasTimedOut(At(0)));
        Assert.False(timer.HasTimedOut(At(9)));
        Assert.True(timer.HasTimedOut(At(10)));

        timer.Reset();
        Assert.False(timer.HasTimedOut(At(11)));
        Assert.True(timer.HasTimedOut(At(21)));
    }

    [Fact]
    public void BufferDelaysTheStartedCountdownUntilReset()
    {
        // As GatewayLogic bundles unreachable sites: buffer while idle, start once, wait, send, reset.
        var timer = new RetryTimer(0, Normal);
        // The 3 s buffer turns the restart of a zero-interval timer into a 3 s wait and changes
        // TimeoutBehavior. Reset drops the buffer, so the restart at 10 times out at once.
        timer.AddTimeoutBuffer(3);
        timer.RestartTimer(At(0), Normal);
        Assert.NotEqual(Normal, timer.TimeoutBehavior);
        Assert.False(timer.HasTimedOut(At(2.9)));
        Assert.True(timer.HasTimedOut(At(3)));

        timer.Reset();
        Assert.Equal(Normal, timer.TimeoutBehavior);
        timer.RestartTimer(At(10), Normal);
        Assert.True(timer.HasTimedOut(At(10)));
    }

    [Fact]
    public void TimePassedIsTheTimeLeftUntilTimeout()
    {
        var timer = new RetryTimer(30, Normal);
        timer.RestartTimer(At(0));
        // A 30 s interval started at 0 has 20 s left at 10, and zero rather than a negative value
        // at 40.
        Assert.Equal(TimeSpan.FromSeconds(20), timer.TimePassed(At(10)));
        Assert.Equal(TimeSpan.Zero, timer.TimePassed(At(40)));
    }
}
