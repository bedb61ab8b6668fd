namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// One launch of an app shortcut: the url opened, the site it came from, and whether it succeeded.
/// </summary>
public record AppShortcutLaunch(string Uri, string Source, bool Succeeded);
