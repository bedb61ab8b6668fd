namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Something the interface shows the user; Type tells the interface which kind.
/// </summary>
public interface IAction
{
    string Id { get; }

    string Type { get; }
}
