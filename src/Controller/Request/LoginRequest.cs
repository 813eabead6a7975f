using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Request;

/// <summary>
/// Asks the controller for a claims token.
/// </summary>
public class LoginRequest
{
    public ProviderDataContract ProviderData { get; set; }
}
