namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The first authentication of an on-boarding has expired, so the login has to start over.
/// </summary>
public class OnBoardingLoginException : Exception
{
    public OnBoardingLoginException() : base("The initial authentication of the on-boarding has expired.")
    {
    }
}
