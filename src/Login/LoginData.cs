using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// What one login to a controller needs and gathers: the controller and identity provider, the
/// on-boarding state, and the notices (consumables) to show once connected.
/// </summary>
public class LoginData(ControllerUrl controllerUrl, IdentityProvider identityProvider)
{
    public ControllerUrl ControllerUrl { get; } = controllerUrl;
    public IdentityProvider IdentityProvider { get; } = identityProvider;

    /// <summary>Whether the login form starts with the stored credentials.</summary>
    public bool UseStoredCredentials { get; set; }

    /// <summary>The second-factor seed the controller asked for during on-boarding.</summary>
    public IOtpSeed OnBoardingOtpSeed { get; set; }
    public string OnBoardingOtpMessage { get; set; }

    /// <summary>Notices gathered during login (message of the day, password warning).</summary>
    public List<IConsumable> Consumables { get; } = new();

    /// <summary>Keep-me-signed-in as the controller decides it; null leaves it to the user.</summary>
    public Toggle? ForceKeepMeSignedIn { get; set; }
}
