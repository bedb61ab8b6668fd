namespace Shared.Http.Exceptions;

/// <summary>
/// A server answered with an HTTP error status; Body is what it sent with it.
/// </summary>
public class HttpException : Exception
{
    public HttpException(int statusCode, string message, string? body = null) : base(message)
    {
        StatusCode = statusCode;
        Body = body;
    }

    public int StatusCode { get; }

    public string? Body { get; }
}
