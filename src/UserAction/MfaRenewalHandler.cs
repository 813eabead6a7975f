/*
 * Handles renewal of a multi-factor one-time code. ConsumeAsync first tries to replay the last
 * code the user entered. If there is no such code, or it is refused, it stores the renewal's
 * callbacks and requests a fullscreen, prioritized OTP prompt. The entered code arrives in
 * ValidateOtpAsync, which reports success through the Done callback or sends each failure to the
 * new-credentials or failover path. The seed, callbacks and cached code live in fields shared
 * across these calls, and CleanUp clears them only after a success.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.Client.Resources;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction;

public class MfaRenewalHandler : OtpRemedyHandler
{
    private IOtpSeed _renewalOtpSeed;
    private Action<PostAuthenticationResponse> _renewalDone;
    private Action _needNewCredentials;
    private Action _logoutOnInitializeFailed;
    private Action _triggerCollectiveFailover;
    private string _cachedOtp;

    public MfaRenewalHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is RenewalMfaConsumable renewal)
        {
            // Done is stored before the replay because TryValidateCachedOtpAsync reports success
            // through it.
            _renewalDone = renewal.Done;

            // A replay runs only when an earlier prompt left both a code and a seed, and that seed
            // is not a PushOtp.
            if (_cachedOtp != null && _renewalOtpSeed != null && _renewalOtpSeed is not PushOtp)
            {
                Log.Info("Reusing cached OTP.");
                if (await TryValidateCachedOtpAsync())
                {
                    CleanUp();
                    return;
                }
            }

            _needNewCredentials = renewal.NeedNewCredentials;
            _logoutOnInitializeFailed = renewal.LogoutOnInitializeFailed;
            _triggerCollectiveFailover = renewal.TriggerCollectiveFailover;
            var userAction = new OtpAction("mfa-renewal", renewal.Message, new RemedyProperties())
            {
                ShowFullscreen = true,
                Prioritized = true
            };
            RequestAction(userAction, props);
        }
    }

    protected override void InitiateAction(IUserAction action)
    {
        if (!InitializeOtpSeed(action as OtpAction))
        {
            // A failed seed initialization ends the renewal through the logout callback stored in
            // ConsumeAsync.
            _logoutOnInitializeFailed();
        }
    }

    protected override bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
    {
        // providerId is ignored; the onboarding seed is kept so later validation and replay use
        // the same seed.
        var res = Logic.InitializeOnBoardingOtpSeed(out otpSeed);
        _renewalOtpSeed = otpSeed;
        return res;
    }

    private async Task<bool> TryValidateCachedOtpAsync()
    {
        try
        {
            // The cancel check always returns false, since no prompt is open; any exception is
            // logged and becomes false, so the user is prompted.
            var result = await Logic.ValidateOnBoardingOtpAsync(_renewalOtpSeed, _cachedOtp, () => false);
            _renewalDone(result);
            return true;
        }
        catch (Exception ex)
        {
            Log.Info($"Cached OTP was not accepted. Prompting the user again. Reason: {ex.Message}");
            return false;
        }
    }

    protected override async Task ValidateOtpAsync(OtpRequestInformation otpInfo, OtpAction otpAction,
        Func<bool> isCanceled)
    {
        try
        {
            // The code is cached before validation, so it stays available for replay when this
            // attempt is cancelled or throws, since CleanUp is then skipped.
            _cachedOtp = otpInfo.Otp;
            var result = await Logic.ValidateOnBoardingOtpAsync(_renewalOtpSeed, otpInfo.Otp, isCanceled);
            if (isCanceled())
            {
                return;
            }

            _renewalDone(result);
        }
        catch (OnBoardingLoginException)
        {
            // A rejected login asks for new credentials and drops the prompt, unless the user has
            // already cancelled.
            if (!isCanceled())
            {
                _needNewCredentials();
                RemoveCancelledAction(otpAction);
            }

            return;
        }
        catch (System.IO.IOException ex)
        {
            Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {ex.Message}");
            // Transport, HTTP, argument and JSON-format failures all trigger collective failover,
            // then surface as ErrorMessageException with text for the user.
            _triggerCollectiveFailover();
            throw new ErrorMessageException(ex.Message);
        }
        catch (HttpException)
        {
            _triggerCollectiveFailover();
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (ArgumentException ex)
        {
            _triggerCollectiveFailover();
            throw new ErrorMessageException($"{DisplayMessages.PleaseContactYourAdministrator} ({ex.Message})");
        }
        catch (FormatException ex)
        {
            Log.Error($"JSON parsing error. {ex}");
            _triggerCollectiveFailover();
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }

        CleanUp();
    }

    private void CleanUp()
    {
        _renewalOtpSeed = null;
        _renewalDone = null;
        _needNewCredentials = null;
        _cachedOtp = null;
    }
}
