namespace Shared.Client.DeviceClaims;

/// <summary>
/// The kind of client: the desktop client, a service without a user interface, the pre-logon
/// service, the sign-in service of the pre-logon screen, or a client serving a web interface.
/// </summary>
public enum ClientType
{
    Desktop,
    Headless,
    Plap,
    EntraSso,
    Web,
}
