using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The RADIUS challenge was rejected, so a new challenge has to be requested.
/// </summary>
public class RadiusReinitializeException : Exception
{
    public string? ControllerMessage { get; }

    public RadiusReinitializeException(HttpException innerException, string? controllerMessage)
        : base(innerException.Message, innerException)
    {
        ControllerMessage = controllerMessage;
    }
}
