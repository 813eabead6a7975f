/*
 * Asks for a password for an external provider, identified by Name, alongside the remedy
 * properties; both are fixed at construction.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordExternalAction : UserAction
    {
        /// <summary>
        /// Properties concerning the remedy.
        /// </summary>
        public RemedyProperties RemedyProperties { get; }

        public string Name { get; }

        public EnterPasswordExternalAction(string id, string message, RemedyProperties remedyProperties, string groupId, string name)
            : base(id, message, null, groupId, false)
        {
            RemedyProperties = remedyProperties;
            // Name is stored as given, null included.
            Name = name;
        }

        public override string Type => "enterPasswordExternal";
    }
}
