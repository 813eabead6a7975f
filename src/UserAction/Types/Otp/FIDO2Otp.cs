using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>A FIDO2 challenge for a security key, either to register one or to sign in with it.</summary>
public class FIDO2Otp(string challenge, bool isRegistrationFlow) : IOtpSeed
{
    public string Challenge { get; } = challenge;
    public bool IsRegistrationFlow { get; } = isRegistrationFlow;

    /// <summary>Marks the action as FIDO2 and lets the handler drive it from the key's state.</summary>
    public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
    {
        action.IsFido2 = true;
        handler.StartFido2OtpTask(action, this);
    }

    public void DefaultActionData(OnBoardingOtpAction action)
    {
        action.FIDO2 = true;
    }
}
