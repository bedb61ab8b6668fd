namespace Shared.Http.Exceptions;

/// <summary>
/// The server cannot answer in a form the client accepts (406 Not Acceptable).
/// </summary>
public class HttpNotAcceptableException : HttpException
{
    public const int Status = 406;

    public HttpNotAcceptableException(string message, string? body = null) : base(Status, message, body)
    {
    }
}
