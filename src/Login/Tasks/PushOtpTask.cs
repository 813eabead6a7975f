namespace Shared.Client.Logic.Components.Login.Tasks;

/// <summary>
/// A push-OTP validation running in the background. The flags are read and written across
/// threads.
/// </summary>
public class PushOtpTask
{
    private volatile bool _canceled;
    private volatile bool _hasResult;

    /// <summary>Set by the owner to abandon the push; the task then reports no result.</summary>
    public bool Canceled
    {
        get => _canceled;
        set => _canceled = value;
    }

    /// <summary>Set by the task when it ended (either way) without being canceled.</summary>
    public bool HasResult
    {
        get => _hasResult;
        set => _hasResult = value;
    }

    public Task Task { get; set; }
}
