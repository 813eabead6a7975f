/*
 * Turns a controller OTP initialization response into an IOtpSeed chosen by its Type string,
 * copying only the contract fields that each seed kind takes, and logs which kind arrived.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller;

internal static class OtpSeedContractExtension
{
    internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
    {
        // Matching is exact and case-sensitive; any other value, null included, falls to NoSeed,
        // which keeps only InputType.
        switch (otpInitializationResponseContract.Type)
        {
            case "Secret":
                Log.Info("New OTP Secret is received.");
                return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode, otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);
            // Only this case and Push pass Timeout on; the radius case also carries State.
            case "RadiusChallenge":
                Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage, otpInitializationResponseContract.State, otpInitializationResponseContract.Timeout, otpInitializationResponseContract.InputType);
            case "Push":
                Log.Info("Push OTP received.");
                return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
            case "Fido2":
                Log.Info("FIDO2 OTP received.");
                // This case alone uses Challenge and IsRegistrationFlow, and it takes no
                // InputType.
                return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
            default:
                Log.Info("OTP seed is already initialized for this user.");
                return new NoSeed(otpInitializationResponseContract.InputType);
        }
    }
}
