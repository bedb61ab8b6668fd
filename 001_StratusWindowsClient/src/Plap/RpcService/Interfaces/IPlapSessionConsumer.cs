namespace Stratus.WindowsClient.Plap.RpcService.Interfaces;

/// <summary>
/// Follows the user who signs in at the logon screen.
/// </summary>
public interface IPlapSessionConsumer
{
    /// <summary>
    /// Lower-case "domain\user" of the user who signed in, or null.
    /// </summary>
    string PlapUser { get; }

    /// <summary>
    /// True once that user's desktop session runs its own client.
    /// </summary>
    bool UserPlapSessionIsActive { get; }

    void LoggedInPlapUser(string username, string domain);

    void LoggedOutPlapUser();
}
