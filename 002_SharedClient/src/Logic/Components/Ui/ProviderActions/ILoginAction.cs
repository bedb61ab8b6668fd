using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A login step the interface shows; the user's answer arrives through OnUserInputAsync or
/// OnCancelAsync.
/// </summary>
public interface ILoginAction : IUserAction
{
    event Func<Task> OnUserInputAsync;

    event Func<Task> OnCancelAsync;

    /// <summary>
    /// The error of the logout that led to this login, shown until the login starts.
    /// </summary>
    ErrorMessage? LogoutErrorMessage { get; set; }

    bool GoToLogin { get; }

    bool Authenticating { get; set; }

    Task SubmitWithLinksAsync(bool goToLogin = false);

    Task CancelAsync();

    /// <summary>
    /// Answers the action with what the pre-logon configuration holds.
    /// </summary>
    Task PlapResponseAsync(IConfiguratorManager configurationManager);
}
