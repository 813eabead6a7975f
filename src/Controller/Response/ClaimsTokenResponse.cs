using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Response;

/// <summary>
/// A claims token issued by the controller.
/// </summary>
public class ClaimsTokenResponse
{
    /// <summary>The token text.</summary>
    public string ClaimsToken { get; set; }
    public PasswordWarningContract? PasswordWarning { get; set; }
}
