using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>Nothing new to enrol: the user types a code from an already set-up method.</summary>
public class NoSeed(string inputType) : IOtpSeed
{
    public string InputType { get; } = inputType;

    public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
    {
    }

    public void DefaultActionData(OnBoardingOtpAction action)
    {
        action.InputType = InputType;
    }
}
