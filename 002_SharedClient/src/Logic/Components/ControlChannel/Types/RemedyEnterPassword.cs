using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// A password the gateway asks the user to enter again to grant more access. GroupId is set when it is one of several alternative remedies.
    /// </summary>
    public class RemedyEnterPassword : IConsumable
    {
        public string Message { get; }
        public RemedyProperties RemedyProperties { get; }
        public string ActionId { get; }
        public string? GroupId { get; }

        public RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionId, string? groupId)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionId = actionId;
            GroupId = groupId;
        }

        public override string ToString() => $"[RemedyEnterPassword: ActionId '{ActionId}', GroupId '{GroupId}', Properties {RemedyProperties}, Message '{Message}']";
    }
}
