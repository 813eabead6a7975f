/*
 * Wraps a plain message as a user action whose type key is displayMessage.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Action for displaying an arbitrary message.
    /// </summary>
    public class DisplayMessageAction : UserAction {
        public DisplayMessageAction(string id, string message, string groupId)
            : base(id, message, null, groupId, false)
        {
        }

        public override string ToString()
        {
            // Only the message is printed; the id and group are left out.
            return $"Message: {Message}";
        }

        public override string Type => "displayMessage";
    }
}
