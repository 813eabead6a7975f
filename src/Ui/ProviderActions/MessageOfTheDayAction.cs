/*
 * Shows a message of the day tied to one collective, passing no group id to the base.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Action for displaying the message of the day.
    /// </summary>
    public class MessageOfTheDayAction : UserAction
    {
        public readonly string Collective;
        /// <summary>
        /// Every instance uses this same id, so all message-of-the-day actions share one id
        /// whatever their collective.
        /// </summary>
        private const string FixedId = "message-of-the-day";
        public MessageOfTheDayAction(string collective, string message) 
            : base(FixedId, message, null, null, false)
        {
            // A readonly public field, set once here.
            Collective = collective;
        }

        public override string ToString()
        {
            return $"Message: {Message}";
        }

        public override string Type => "messageOfTheDay";
    }
}
