using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Asks the user action logic to show the controller's message of the day.
/// </summary>
public class MotdConsumable : IConsumable
{
    public string Host { get; }

    public string Message { get; }

    public bool FullScreen { get; }

    private MotdConsumable(string host, string message, bool fullScreen)
    {
        Host = host;
        Message = message;
        FullScreen = fullScreen;
    }

    public static MotdConsumable GetFullScreen(string host, string message) => new(host, message, true);

    public override string ToString() => $"[Motd: Host '{Host}', FullScreen {FullScreen}]";
}
