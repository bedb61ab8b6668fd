using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Runs one way of logging in, with or without the user.
/// </summary>
public interface ILoginHandler
{
    /// <summary>
    /// Tries to log in without the user; false when that was not possible or not done.
    /// </summary>
    Task<(bool, LoginHandlerResult?)> AutoLoginAsync(bool allowAutoLogin);

    Task<LoginHandlerResult> StartAsync();

    Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage? logoutErrorMessage = null);

    Task<LoginHandlerResult> ProcessAsync();
}
