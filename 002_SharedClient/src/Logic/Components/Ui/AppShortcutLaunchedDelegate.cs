/*
 * Callback that reports a launched shortcut's uri, its source and whether it succeeded.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool succeeded);
