/*
 * Declares the controller calls behind the remedy prompts. An OTP seed is first obtained for the
 * identity provider, either for a remedy or for on-boarding, and the code typed for that seed is
 * then validated. Both asynchronous validations take an isCanceled callback from the caller, while
 * the password check reports its outcome as a bool with the error in an out value.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>The controller calls that answer remedies (OTP, enter password) and MFA renewals.</summary>
public interface IRemedyActionHandler
{
    ProviderNameObject FetchIdentityProviderById(Guid providerId);

    Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation otpInfo, Func<bool> isCanceled);

    void ResetConnection();

    bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);

    bool ValidateEnterPassword(EnterPasswordInfo enterPasswordInfo, out ErrorMessage errorMessage);

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider identityProvider);

    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);
}
