namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// For modes without a desktop: opens nothing and accepts no url.
/// </summary>
public class DummyShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated
    {
        add { }
        remove { }
    }

    public bool HandleUrl(string url)
    {
        return false;
    }
}
