using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An action shown to the user. Type defaults to the class name without "Action", first letter
/// lowered.
/// </summary>
public class UserAction : IUserAction
{
    public UserAction() : this(Guid.NewGuid().ToString(), null)
    {
    }

    public UserAction(string id, string message, ErrorMessage errorMessage = null, string groupId = null, bool processing = false)
    {
        Id = id;
        Message = message;
        ErrorMessage = errorMessage;
        GroupId = groupId;
        Processing = processing;
    }

    public string Id { get; }

    public string Message { get; set; }

    /// <summary>
    /// Actions of one group belong to the same source, such as one site.
    /// </summary>
    public string GroupId { get; }

    public ErrorMessage ErrorMessage { get; set; }

    public bool Processing { get; set; }

    public virtual string Type
    {
        get
        {
            var name = GetType().Name.Replace("Action", "", StringComparison.Ordinal);
            return name.Length == 0 ? name : name[0..1].ToLower() + name.Substring(1);
        }
    }

    public override string ToString()
    {
        return $"{Type} '{Id}'";
    }
}
