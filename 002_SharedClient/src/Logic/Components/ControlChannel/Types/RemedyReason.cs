using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// A reason the gateway asks the user to give to grant more access. GroupId is set when it is one of several alternative remedies.
    /// </summary>
    public class RemedyReason : IConsumable
    {
        public string Message { get; }
        public RemedyProperties RemedyProperties { get; }
        public string ActionId { get; }
        public string? GroupId { get; }

        public RemedyReason(string message, RemedyProperties remedyProperties, string actionId, string? groupId)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionId = actionId;
            GroupId = groupId;
        }

        public override string ToString() => $"[RemedyReason: ActionId '{ActionId}', GroupId '{GroupId}', Properties {RemedyProperties}, Message '{Message}']";
    }
}
