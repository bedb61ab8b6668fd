namespace Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// The last profile switch and when its status last changed.
/// </summary>
public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; set; }

    public DateTime Timestamp { get; set; }
}
