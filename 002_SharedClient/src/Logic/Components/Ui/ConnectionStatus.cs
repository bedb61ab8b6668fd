namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// How far the current session is connected: not logged in, or logged in with all, some or none
/// of its sites connected.
/// </summary>
public enum ConnectionStatus
{
    Idle,
    ConnectedAll,
    ConnectedSome,
    ConnectedNone,
}
