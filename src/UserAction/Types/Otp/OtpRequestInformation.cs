/*
 * Carries one OTP answer as read-only values that mirror the answer fields of OtpAction, ready for
 * IRemedyActionHandler.ValidateOtpAsync.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>One OTP answer for the controller to validate.</summary>
public class OtpRequestInformation(RemedyProperties remedyProperties, string otp, string radiusState, int timeout, bool isPush, bool isFido2, bool sendPassword)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string Otp { get; } = otp;
    /// <summary>
    /// RadiusState is the state a RADIUS challenge handed out, sent back with the code.
    /// </summary>
    public string RadiusState { get; } = radiusState;
    public int Timeout { get; } = timeout;
    public bool IsPush { get; } = isPush;
    public bool IsFido2 { get; } = isFido2;
    public bool SendPassword { get; } = sendPassword;
}
