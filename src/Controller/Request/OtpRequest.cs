using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Request;

/// <summary>
/// Hands the controller a one-time code (or "push") for the user the provider data names.
/// </summary>
public class OtpRequest
{
    public ProviderDataContract ProviderData { get; set; }
    public string Otp { get; set; }
    /// <summary>The RADIUS state of a challenge being answered, if any.</summary>
    public string? RadiusState { get; set; }
}
