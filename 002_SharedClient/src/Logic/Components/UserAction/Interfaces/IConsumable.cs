namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something that happened which a user action handler may turn into an action for the user.
/// </summary>
public interface IConsumable
{
}
