using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A gateway asks the user why access is needed; the answer goes back to that gateway.
/// </summary>
public class ReasonAction : UserAction
{
    public ReasonAction(string id, string message, RemedyProperties remedyProperties, string source, string groupId)
        : base(id, message, groupId: groupId)
    {
        RemedyProperties = remedyProperties;
        Source = source;
    }

    public RemedyProperties RemedyProperties { get; }

    /// <summary>
    /// The site whose gateway asked.
    /// </summary>
    public string Source { get; }

    public string Reason { get; set; }

    public override string ToString() => $"Reason '{Id}' for {RemedyProperties}, Message: {Message}";
}
