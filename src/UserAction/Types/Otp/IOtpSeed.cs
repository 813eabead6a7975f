using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>What the controller sent to start an OTP check (secret, RADIUS challenge, push, FIDO2, or nothing new).</summary>
public interface IOtpSeed
{
    /// <summary>Prepares a remedy OTP action for this kind of seed.</summary>
    void InitializeAction(OtpAction action, OtpRemedyHandler handler);

    /// <summary>Fills the on-boarding action with this seed's data.</summary>
    void DefaultActionData(OnBoardingOtpAction action);
}
