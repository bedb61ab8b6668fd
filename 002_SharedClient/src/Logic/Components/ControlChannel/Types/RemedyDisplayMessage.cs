using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// A message the gateway asks the client to show; GroupId is set when it is one of several
    /// alternative remedies.
    /// </summary>
    public class RemedyDisplayMessage : IConsumable
    {
        public string Message { get; }
        public string ActionId { get; }
        public string? GroupId { get; }

        public RemedyDisplayMessage(string message, string actionId, string? groupId)
        {
            Message = message;
            ActionId = actionId;
            GroupId = groupId;
        }

        public override string ToString() => $"[RemedyDisplayMessage: ActionId '{ActionId}', GroupId '{GroupId}', Message '{Message}']";
    }
}
