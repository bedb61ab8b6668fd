namespace Shared.Http.Exceptions;

/// <summary>
/// The server failed to answer the request (500 Internal Server Error).
/// </summary>
public class HttpInternalServerError : HttpException
{
    public const int Status = 500;

    public HttpInternalServerError(string message, string? body = null) : base(Status, message, body)
    {
    }
}
