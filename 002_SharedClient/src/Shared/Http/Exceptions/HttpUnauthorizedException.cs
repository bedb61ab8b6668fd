namespace Shared.Http.Exceptions;

/// <summary>
/// The server refused the credentials (401 Unauthorized).
/// </summary>
public class HttpUnauthorizedException : HttpException
{
    public const int Status = 401;

    public HttpUnauthorizedException(string message, string? body = null) : base(Status, message, body)
    {
    }
}
