using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Carries a message meant for the user, with an optional code and the controller's own message.
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessage ErrorMessage { get; }

    /// <summary>
    /// The message the controller sent with its answer, when it sent one.
    /// </summary>
    public string? ControllerMessage { get; }

    public ErrorMessageException(string message, int code = 0) : base(message)
    {
        ErrorMessage = new ErrorMessage(message, code);
    }

    public ErrorMessageException(string message, string? controllerMessage)
        : base(string.IsNullOrEmpty(controllerMessage) ? message : $"{message} ({controllerMessage})")
    {
        ControllerMessage = controllerMessage;
        ErrorMessage = new ErrorMessage(Message);
    }
}
