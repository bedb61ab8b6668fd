/*
 * A user action that shows a collective's message of the day. Every instance uses the same fixed
 * id, so only one such action is identifiable at a time.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class MessageOfTheDayAction : UserAction
    {
        public MessageOfTheDayAction(string collective, string message) :
            base(FixedId, message)
        {
            Collective = collective;
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        public readonly string Collective;

        private const string FixedId = "message-of-the-day";

        /// <summary>
        /// Gives "messageOfTheDay".
        /// </summary>
        public override string Type => nameof(MessageOfTheDayAction).Replace("Action", "", StringComparison.Ordinal)[0..1].ToLower() +
                                       nameof(MessageOfTheDayAction).Replace("Action", "", StringComparison.Ordinal).Substring(1);
    }
}
