/*
 * A user action that only shows a message; its Type is the fixed "displayMessage" and ToString
 * prints the message.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class DisplayMessageAction : UserAction
    {
        public DisplayMessageAction(string id, string message, string groupId) :
            base(id, message, groupId: groupId)
        {
        }

        public override string ToString()
        {
            return "Message: " + Message;
        }

        public override string Type => "displayMessage";
    }
}
