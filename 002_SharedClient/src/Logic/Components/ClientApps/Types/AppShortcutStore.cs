namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts the sites of a session offer the user.
/// </summary>
public class AppShortcutStore
{
}
