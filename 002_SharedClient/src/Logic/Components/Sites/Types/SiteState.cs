namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The connection state of a site as the driver reports it.
/// </summary>
public enum SiteState
{
    Disconnected,
    Connecting,
    Connected
}
