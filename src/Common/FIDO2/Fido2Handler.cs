using System.Security.Cryptography;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Stubs.Devices;

namespace Shared.FIDO2;

/// <summary>
/// Signs a controller's FIDO2 challenge with the security key plugged into this machine
/// (<see cref="Fido2Authenticator.Current"/>). The signing runs in the background: PinRequired
/// (until <see cref="Pin"/> is given), WaitingForAuthenticator (a wrong PIN is reported there, with Error
/// set, until the next <see cref="Pin"/>; each new try starts without it),
/// then Success (Result) or Error. Each change raises OnStateChange; a change raised while nobody
/// listened is raised once more to the next listener. A handler made with <c>supported: false</c>,
/// or with no key plugged in, is IsNull.
/// </summary>
public class Fido2Handler(bool supported = true)
{
    private readonly object _lock = new();
    private readonly SemaphoreSlim _pinGiven = new(0);
    private Action _listeners;
    private bool _unannounced;
    private int _run;
    private volatile bool _canceled;
    private volatile string _pin;

    public event Action OnStateChange
    {
        add
        {
            bool replay;
            lock (_lock)
            {
                _listeners += value;
                replay = _unannounced;
                _unannounced = false;
            }

            if (replay)
            {
                value?.Invoke();
            }
        }
        remove
        {
            lock (_lock)
            {
                _listeners -= value;
            }
        }
    }

    public Fido2Status Status { get; private set; }

    /// <summary>The last error message, and whether the platform does not support the request.</summary>
    public (string, bool) Error { get; private set; }

    /// <summary>The key's assertion (JSON), sent as the OTP.</summary>
    public string Result { get; private set; }

    /// <summary>The key's PIN, given when Status is PinRequired.</summary>
    public string Pin
    {
        get => _pin;
        set
        {
            _pin = value;
            _pinGiven.Release();
        }
    }

    /// <summary>True when FIDO2 cannot be used here: not supported, or no key plugged in.</summary>
    public bool IsNull() => !supported || Fido2Authenticator.Current == null;

    public bool IsCanceled() => _canceled;

    /// <summary>True while the key is being asked (a PIN or a touch is awaited).</summary>
    public bool IsActive() => Status is Fido2Status.PinRequired or Fido2Status.WaitingForAuthenticator;

    /// <summary>Starts signing the request's challenge with the key; an older signing ends.</summary>
    public void Initiate(FIDO2Otp request)
    {
        var key = supported ? Fido2Authenticator.Current : null;
        int run;
        lock (_lock)
        {
            run = ++_run;
            _canceled = false;
            Error = (null, false);
            Result = null;
            Status = key == null ? Fido2Status.Inactive
                : key.PinSet && Pin == null ? Fido2Status.PinRequired : Fido2Status.WaitingForAuthenticator;
        }

        if (key == null)
        {
            SetState(run, Fido2Status.Error, ("No FIDO2 security key was found.", true));
            return;
        }

        _ = Task.Run(() => SignAsync(run, key, request.Challenge));
    }

    private async Task SignAsync(int run, Fido2Authenticator key, string challenge)
    {
        var asked = false;
        while (IsCurrent(run))
        {
            if (key.PinSet && Pin == null)
            {
                if (!asked)
                {
                    SetState(run, Fido2Status.PinRequired);
                    asked = true;
                }

                await _pinGiven.WaitAsync(100);
                continue;
            }

            SetState(run, Fido2Status.WaitingForAuthenticator);
            try
            {
                var result = key.GetAssertion(challenge, Pin);
                lock (_lock)
                {
                    Result = IsCurrent(run) ? result : null;
                }

                SetState(run, Fido2Status.Success);
                return;
            }
            catch (CryptographicException e)
            {
                _pin = null;
                asked = true;
                SetState(run, Fido2Status.WaitingForAuthenticator, (e.Message, false));
            }
        }
    }

    private bool IsCurrent(int run) => run == _run && !_canceled;

    private void SetState(int run, Fido2Status status, (string, bool)? error = null)
    {
        Action listeners;
        lock (_lock)
        {
            if (!IsCurrent(run))
            {
                return;
            }

            Status = status;
            Error = error ?? (null, false);
            listeners = _listeners;
            _unannounced = listeners == null;
        }

        listeners?.Invoke();
    }

    /// <summary>Stops a signing under way; it ends Inactive and canceled.</summary>
    public void Cancel()
    {
        lock (_lock)
        {
            if (!IsActive())
            {
                return;
            }

            _canceled = true;
            Status = Fido2Status.Inactive;
        }
    }

    /// <summary>Cancels any signing and drops the state-change listeners.</summary>
    public void Cleanup()
    {
        Cancel();
        lock (_lock)
        {
            _listeners = null;
            _unannounced = false;
        }
    }

    /// <summary>Back to the initial state for a new sign-in.</summary>
    public void Reset()
    {
        Cleanup();
        lock (_lock)
        {
            _run++;
            _canceled = false;
            Status = Fido2Status.Inactive;
            Error = (null, false);
            Result = null;
        }

        _pin = null;
    }
}
