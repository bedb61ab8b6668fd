namespace Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// Where a profile switch stands.
/// </summary>
public enum ProfileSwitching
{
    None,
    Switching,
    Done,
}
