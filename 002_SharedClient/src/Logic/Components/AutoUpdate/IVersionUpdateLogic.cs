namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Finds, downloads and starts a new client version; the update issue fills in its members.
/// </summary>
public interface IVersionUpdateLogic
{
}
