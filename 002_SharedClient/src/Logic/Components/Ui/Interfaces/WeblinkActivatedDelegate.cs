namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Carries a web link that should be opened for the user.
/// </summary>
public delegate void WeblinkActivatedDelegate(string url);
