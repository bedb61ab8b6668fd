using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// The notices a login brings: the message of the day and the password expiry warning, each shown
/// until the user answered it.
/// </summary>
public class LoginNoticeHandler : UserActionLifeCycleHandler
{
    public LoginNoticeHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        switch (action)
        {
            case MotdConsumable motd:
                RequestAction(new MessageOfTheDayAction(motd.Host, motd.Message), props);
                break;
            case PasswordWarningConsumable passwordWarning:
                RequestAction(new PasswordExpirationAction(passwordWarning.Message, passwordWarning.Expires), props);
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// An answered notice is taken away.
    /// </summary>
    public override Task ProcessAsync(IUserAction action)
    {
        return action is MessageOfTheDayAction or PasswordExpirationAction
            ? Logic.RemoveRequestAsync(action)
            : Task.CompletedTask;
    }
}
