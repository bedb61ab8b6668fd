namespace Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// The client settings the controller of the current session decides, as the interface shows
/// them.
/// </summary>
public class ControllerDefinedClientSettings
{
}
