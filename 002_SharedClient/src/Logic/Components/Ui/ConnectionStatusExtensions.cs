namespace Shared.Client.Logic.Components.Ui;

public static class ConnectionStatusExtensions
{
    /// <summary>
    /// Logged in means any status but Idle, whether or not sites are connected.
    /// </summary>
    public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
    {
        return connectionStatus != ConnectionStatus.Idle;
    }

    /// <summary>
    /// Disconnected means not logged in at all.
    /// </summary>
    public static bool IsDisconnected(this ConnectionStatus connectionStatus)
    {
        return connectionStatus == ConnectionStatus.Idle;
    }
}
