/*
 * Adds remember-me, stored-credential and auto-login flags for its login-action subclasses, on top
 * of LoginAction's submit and service-response flow.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
    {
        public bool RememberMe { get; set; }
        
        public bool UseStoredCredentials { get; set; }
        
        public bool AutoLoginOngoing { get; set; }
    }
}
