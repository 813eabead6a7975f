using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.FIDO2;

/// <summary>
/// Signs a controller's FIDO2 challenge with a security key. Its state (Status, Error, Result)
/// changes as the key answers, and each change raises OnStateChange. A handler made with
/// <c>supported: false</c> stands for a platform without FIDO2 (IsNull).
/// </summary>
public class Fido2Handler(bool supported = true)
{
    private const string DeviceIssue =
        "Login: credentials, certificate and on-boarding OTP handlers, with secure storage, settings and device stand-ins";

    private bool _canceled;

    public event Action OnStateChange;

    public Fido2Status Status { get; private set; }

    /// <summary>The last error message, and whether the platform does not support the request.</summary>
    public (string, bool) Error { get; private set; }

    /// <summary>The signed answer, sent as the OTP.</summary>
    public string Result { get; private set; }

    /// <summary>The key's PIN, given when Status is PinRequired.</summary>
    public string Pin { get; set; }

    /// <summary>True when FIDO2 cannot be used on this platform.</summary>
    public bool IsNull() => !supported;

    public bool IsCanceled() => _canceled;

    /// <summary>True while the key is being asked (a PIN or a touch is awaited).</summary>
    public bool IsActive() => Status is Fido2Status.PinRequired or Fido2Status.WaitingForAuthenticator;

    /// <summary>Starts signing the request's challenge with the key.</summary>
    public void Initiate(FIDO2Otp request)
    {
        throw new NotImplementedException(DeviceIssue);
    }

    /// <summary>Stops a signing under way; it ends Inactive and canceled.</summary>
    public void Cancel()
    {
        if (!IsActive())
        {
            return;
        }

        _canceled = true;
        Status = Fido2Status.Inactive;
    }

    /// <summary>Cancels any signing and drops the state-change listeners.</summary>
    public void Cleanup()
    {
        Cancel();
        OnStateChange = null;
    }

    /// <summary>Back to the initial state for a new sign-in.</summary>
    public void Reset()
    {
        Cleanup();
        _canceled = false;
        Status = Fido2Status.Inactive;
        Error = (null, false);
        Result = null;
        Pin = null;
    }
}
