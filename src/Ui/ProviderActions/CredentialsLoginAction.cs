/*
 * Fills a credentials login from the configuration manager's stored credentials and submits it,
 * replacing LoginAction's default, which throws.
 */
using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CredentialsLoginAction : AuthenticationLoginAction
    {
        public string Username { get; set; }
        
        public SecureBytes Password { get; set; }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            Credentials credentials = configurationManager.GetCredentials();
            // Null credentials leave both Username and Password null, and the submit still
            // happens.
            Username = credentials?.Username;
            Password = credentials?.SecurePassword?.Clone();
            // After the copy the flags are forced: remember-me on, stored-credential lookup off.
            RememberMe = true;
            UseStoredCredentials = false;
            Submit();
        }
    }
}
