using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// A one-time password the gateway asks for to grant more access. GroupId is set when it is one of several alternative remedies.
    /// </summary>
    public class RemedyOtp : IConsumable
    {
        public string Message { get; }
        public RemedyProperties RemedyProperties { get; }
        public string ActionId { get; }
        public string? GroupId { get; }

        public RemedyOtp(string message, RemedyProperties remedyProperties, string actionId, string? groupId)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionId = actionId;
            GroupId = groupId;
        }

        public override string ToString() => $"[RemedyOtp: ActionId '{ActionId}', GroupId '{GroupId}', Properties {RemedyProperties}, Message '{Message}']";
    }
}
