using System.Net;

namespace Shared.Http;

public static class HttpResponseCode
{
    /// <summary>
    /// True for the statuses that mean the user's input was wrong (400 Bad Request,
    /// 401 Unauthorized, 403 Forbidden), as opposed to a fault of the server or the connection.
    /// </summary>
    public static bool IsHttpErrorInvalidInput(int statusCode)
    {
        return statusCode is (int)HttpStatusCode.BadRequest or (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.Forbidden;
    }
}
