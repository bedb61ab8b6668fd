using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts the sites of a session offer the user, the ones the user triggered that are
/// still being launched, and the launches so far.
/// </summary>
public class AppShortcutStore
{
    private readonly object _lock = new();
    private readonly List<ClientApp> _triggered = new();
    private readonly List<AppShortcutLaunch> _launched = new();

    /// <summary>
    /// Reads the apps the session's sites offer now.
    /// </summary>
    [JsonIgnore]
    public Func<IReadOnlyList<ClientApp>> ClientApps { get; set; } = () => [];

    public IReadOnlyList<ClientApp> Apps => ClientApps();

    public IReadOnlyList<ClientApp> Triggered
    {
        get
        {
            lock (_lock)
            {
                return _triggered.ToList();
            }
        }
    }

    public IReadOnlyList<AppShortcutLaunch> Launched
    {
        get
        {
            lock (_lock)
            {
                return _launched.ToList();
            }
        }
    }

    /// <summary>
    /// Raised when a triggered app's launch ended and was not cancelled.
    /// </summary>
    public event AppShortcutLaunchedDelegate? OnAppShortcutLaunched;

    /// <summary>
    /// Launches the app of that name with the shortcut handler, in the background, as a handler
    /// may wait for the program it starts; false when no app of that name has a url.
    /// </summary>
    public bool Trigger(string id, IShortcutHandler shortcutHandler)
    {
        var app = Apps.FirstOrDefault(clientApp => clientApp.Name == id && clientApp.Url != null);
        if (app == null)
        {
            return false;
        }

        lock (_lock)
        {
            _triggered.Add(app);
        }

        _ = Task.Run(() => Launch(app, shortcutHandler));
        return true;
    }

    /// <summary>
    /// Stops waiting for a triggered app: its launch is no longer reported. Without an id, the only
    /// triggered app; false when there is no such app.
    /// </summary>
    public bool Cancel(string? id)
    {
        lock (_lock)
        {
            var app = id == null ? _triggered.Count == 1 ? _triggered[0] : null : _triggered.Find(clientApp => clientApp.Name == id);
            return app != null && _triggered.Remove(app);
        }
    }

    private void Launch(ClientApp app, IShortcutHandler shortcutHandler)
    {
        bool succeeded;
        try
        {
            succeeded = shortcutHandler.HandleUrl(app.Url!);
        }
        catch (Exception e)
        {
            Log.Error($"Launching the app '{app.Name}' of '{app.Site}' failed: {e.Message}");
            succeeded = false;
        }

        lock (_lock)
        {
            if (!_triggered.Remove(app))
            {
                Log.Info($"The app '{app.Name}' of '{app.Site}' was cancelled; its launch is not reported.");
                return;
            }

            _launched.Add(new AppShortcutLaunch(app.Url!, app.Site, succeeded));
        }

        Log.Info($"App '{app.Name}' of '{app.Site}' launched: {succeeded}.");
        OnAppShortcutLaunched?.Invoke(app.Url!, app.Site, succeeded);
    }
}
