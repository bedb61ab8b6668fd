namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to apply the profiles an administrator configured; answering applies them.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    private const string FixedId = "profile-configuration-update";

    public ProfileConfigurationUpdateAction(Func<Task> applyProfileConfiguration)
        : base(FixedId, null)
    {
        ApplyProfileConfiguration = applyProfileConfiguration;
    }

    public Func<Task> ApplyProfileConfiguration { get; }
}
