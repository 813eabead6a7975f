/*
 * Asks for a credentials password, keeping the remedy properties and the entered Password, and
 * masks the password when the action is turned into text.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCredentialsAction : UserAction
    {
        /// <summary>
        /// Properties concerning the remedy.
        /// </summary>
        public RemedyProperties RemedyProperties { get; }
        
        public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties, string groupId)
            : base(id, message, null, groupId, false)
        {
            RemedyProperties = remedyProperties;
        }

        public string Password { get; set; }

        public override string ToString()
        {
            // A null or empty Password prints nothing, and any other value prints six asterisks
            // regardless of length: "abc" and a 20-character value both give ******.
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {(string.IsNullOrEmpty(Password) ? "" : "******")}";
        }

        public override string Type => "enterPasswordCredentials";
    }
}
