namespace Shared.Http.Exceptions;

/// <summary>
/// The server does not have what was asked for (404 Not Found).
/// </summary>
public class HttpNotFoundException : HttpException
{
    public const int Status = 404;

    public HttpNotFoundException(string message, string? body = null) : base(Status, message, body)
    {
    }
}
