namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Asks for the selected profile to be loaded again.
/// </summary>
public delegate void RefreshSelectedProfileDelegate();
