namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// What the client sends to the UI over its JSON-RPC connection: notifications, each with one
/// parameter object, and the ping request.
/// </summary>
public static class EmpowerUiMethods
{
    /// <summary>
    /// The whole state the UI shows (<see cref="CurrentStateView"/>); sent whenever it changes.
    /// </summary>
    public const string CurrentState = "currentState";

    /// <summary>
    /// A login page to open: <c>{"url": ...}</c>. Sent only to the connection that started the
    /// login, or to the first connection when none did.
    /// </summary>
    public const string SamlLink = "samlLink";

    /// <summary>
    /// A web page to open: <c>{"url": ...}</c>.
    /// </summary>
    public const string Weblink = "weblink";

    /// <summary>
    /// The stored settings of a web client to keep: <c>{"blob": ...}</c>; the UI gives the blob back
    /// with ready.
    /// </summary>
    public const string StoredSettings = "storedSettings";

    /// <summary>
    /// The client is shutting down.
    /// </summary>
    public const string Shutdown = "shutdown";

    /// <summary>
    /// The UI is to drop what it shows of the client's state.
    /// </summary>
    public const string CleanUpState = "cleanUpState";

    /// <summary>
    /// The session's details changed: the session details object.
    /// </summary>
    public const string WebStatus = "webStatus";

    /// <summary>
    /// A request without parameters; any answer, an error included, shows that the UI is there.
    /// </summary>
    public const string Ping = "ping";
}
