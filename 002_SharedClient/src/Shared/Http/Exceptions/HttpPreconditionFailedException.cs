namespace Shared.Http.Exceptions;

/// <summary>
/// A condition of the request no longer holds on the server (412 Precondition Failed).
/// </summary>
public class HttpPreconditionFailedException : HttpException
{
    public const int Status = 412;

    public HttpPreconditionFailedException(string message, string? body = null) : base(Status, message, body)
    {
    }
}
