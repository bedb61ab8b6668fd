using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// A login handler that logs in at the controller of its profile.
/// </summary>
public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
{
    private readonly IControllerLoginApi _controllerLoginApi;

    protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi, LoginData loginData)
        : base(actionCenter)
    {
        AppSettings = appSettings;
        _controllerLoginApi = controllerLoginApi;
        LoginData = loginData;
    }

    protected AppSettings AppSettings { get; }

    protected LoginData LoginData { get; }

    /// <summary>
    /// Logs in with the identity provider of the login data; throws when the controller refuses.
    /// </summary>
    protected Task LoginAsync()
    {
        return _controllerLoginApi.LoginAsync(LoginData, new AuthenticationDisplayMessages(DisplayMessages.LoginFailed));
    }

    /// <summary>
    /// Asks the controller where the identity provider of the login data logs users in.
    /// </summary>
    protected Task<ProviderNameObject> FetchProviderDetailsAsync()
    {
        return _controllerLoginApi.GetProviderDetailsAsync(LoginData.IdentityProvider.Name);
    }

    /// <summary>
    /// Passes the second factor the controller asked this device for, then fetches the tokens.
    /// </summary>
    protected Task LoginWithOnBoardingOtpAsync(string otp, Func<bool> isCanceled)
    {
        return _controllerLoginApi.LoginWithOnBoardingOtpAsync(LoginData, otp, isCanceled);
    }

    protected IOtpSeed InitializeOnBoardingOtpSeed()
    {
        return _controllerLoginApi.InitializeOnBoardingOtpSeed();
    }
}
