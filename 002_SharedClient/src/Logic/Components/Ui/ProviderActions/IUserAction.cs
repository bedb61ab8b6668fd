using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An action the user answers, found again by its id.
/// </summary>
public interface IUserAction : IAction
{
    string Message { get; }

    string GroupId { get; }

    ErrorMessage ErrorMessage { get; set; }

    bool Processing { get; set; }
}
