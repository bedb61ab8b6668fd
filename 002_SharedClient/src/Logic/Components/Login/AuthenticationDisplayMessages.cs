namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// The texts a login shows the user, which differ between ways of logging in.
/// </summary>
public class AuthenticationDisplayMessages
{
    public AuthenticationDisplayMessages(string authenticationFailed)
    {
        AuthenticationFailed = authenticationFailed;
    }

    /// <summary>
    /// Shown when the identity provider refused the login.
    /// </summary>
    public string AuthenticationFailed { get; }
}
