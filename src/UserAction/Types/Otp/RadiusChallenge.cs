using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>A RADIUS challenge: its message for the user and the state to send back with the code.</summary>
public class RadiusChallenge(string responseMessage, string state, int timeout, string inputType) : IOtpSeed
{
    /// <summary>Where an OTP message wants the RADIUS server's message.</summary>
    public const string MessagePlaceholder = "%RADIUS_MESSAGE%";

    public string ResponseMessage { get; } = responseMessage;
    public string State { get; } = state;
    public int Timeout { get; } = timeout;
    public string InputType { get; } = inputType;

    /// <summary>
    /// Puts the challenge's message in place of <see cref="MessagePlaceholder"/>; for any other seed the
    /// placeholder is dropped. A null message stays null.
    /// </summary>
    public static string ReplaceRadiusMessagePlaceholder(string message, IOtpSeed seed)
    {
        return message?.Replace(MessagePlaceholder, (seed as RadiusChallenge)?.ResponseMessage ?? "");
    }

    public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
    {
        action.RadiusState = State;
        action.Timeout = Timeout;
    }

    public void DefaultActionData(OnBoardingOtpAction action)
    {
        action.InputType = InputType;
    }
}
