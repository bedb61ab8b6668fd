namespace Shared.Client.Url;

/// <summary>
/// A profile URL that cannot be used, with the message to show the user.
/// </summary>
public class UrlException : Exception
{
    public string UserFriendlyError { get; }

    public UrlException(string message, string userFriendlyError) : base(message)
    {
        UserFriendlyError = userFriendlyError;
    }
}
