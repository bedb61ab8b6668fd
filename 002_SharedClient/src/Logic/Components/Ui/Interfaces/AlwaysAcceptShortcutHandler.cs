namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Accepts every url and passes it on as a web link for the interface to open.
/// </summary>
public class AlwaysAcceptShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public bool HandleUrl(string url)
    {
        WeblinkActivated?.Invoke(url);
        return true;
    }
}
