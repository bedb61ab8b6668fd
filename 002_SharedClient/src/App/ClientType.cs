namespace Shared.Client.App;

/// <summary>
/// The kind of client the logic runs as.
/// </summary>
public enum ClientType
{
    /// <summary>
    /// The desktop client with its own UI (also the proxy client).
    /// </summary>
    Desktop,

    /// <summary>
    /// The client behind a web UI.
    /// </summary>
    Web,

    /// <summary>
    /// The headless service, set up with the configurator.
    /// </summary>
    Headless,

    /// <summary>
    /// The pre-logon sign-in service.
    /// </summary>
    Plap,
}
