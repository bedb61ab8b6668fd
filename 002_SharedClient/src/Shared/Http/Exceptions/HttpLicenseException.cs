namespace Shared.Http.Exceptions;

/// <summary>
/// The server has no valid license for the request (402 Payment Required).
/// </summary>
public class HttpLicenseException : HttpException
{
    public const int Status = 402;

    public HttpLicenseException(string message, string? body = null) : base(Status, message, body)
    {
    }
}
