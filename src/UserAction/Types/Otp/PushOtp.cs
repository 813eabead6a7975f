using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>A push to the user's device, answered within <see cref="Timeout"/> seconds.</summary>
public class PushOtp(bool sendPassword, int timeout) : IOtpSeed
{
    public bool SendPassword { get; } = sendPassword;
    public int Timeout { get; } = timeout;

    /// <summary>Marks the action as push and lets the handler run the push when the action is activated.</summary>
    public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
    {
        action.IsPush = true;
        action.SendPassword = SendPassword;
        action.Timeout = Timeout;
        handler.StartOtpTask(action);
    }

    public void DefaultActionData(OnBoardingOtpAction action)
    {
        action.Push = true;
    }
}
