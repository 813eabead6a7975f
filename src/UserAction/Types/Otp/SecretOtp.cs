using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>A new TOTP secret to enrol (also as a barcode and an otpauth URL).</summary>
public class SecretOtp(string secret, string barcode, string otpAuthUrl, string inputType) : IOtpSeed
{
    public string Secret { get; } = secret;
    public string Barcode { get; } = barcode;
    public string OtpAuthUrl { get; } = otpAuthUrl;
    public string InputType { get; } = inputType;

    /// <summary>A typed code needs nothing more.</summary>
    public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
    {
    }

    public void DefaultActionData(OnBoardingOtpAction action)
    {
        action.Secret = Secret;
        action.Barcode = Barcode;
        action.OtpAuthUrl = OtpAuthUrl;
        action.InputType = InputType;
    }
}
