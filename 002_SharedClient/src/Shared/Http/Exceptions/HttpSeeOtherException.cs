namespace Shared.Http.Exceptions;

/// <summary>
/// The server sends the client elsewhere (303 See Other), such as to a web login.
/// </summary>
public class HttpSeeOtherException : HttpException
{
    public const int Status = 303;

    public HttpSeeOtherException(string message, string? body = null) : base(Status, message, body)
    {
    }
}
