namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Opens the links and app shortcuts the client is asked to open.
/// </summary>
public interface IShortcutHandler
{
    event WeblinkActivatedDelegate WeblinkActivated;

    /// <summary>
    /// Returns true when the url was taken care of.
    /// </summary>
    bool HandleUrl(string url);
}
