using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The result of an authentication at the controller.
/// </summary>
public class PostAuthenticationResponse(ClaimsToken claimsToken, PasswordWarningContract? passwordWarning = null)
{
    public ClaimsToken ClaimsToken { get; } = claimsToken;
    /// <summary>Null when the password does not expire soon.</summary>
    public PasswordWarningContract? PasswordWarning { get; } = passwordWarning;
}
