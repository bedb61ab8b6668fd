using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class ActionExtensions
{
    /// <summary>
    /// The first login action in the list, or null when there is none.
    /// </summary>
    public static ILoginAction FindFirstLoginAction(this List<IAction> actions)
    {
        return actions?.OfType<ILoginAction>().FirstOrDefault();
    }

    /// <summary>
    /// Marks an ongoing auto-login on actions that offer auto-login; other actions are left alone.
    /// </summary>
    public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool autoLoginOngoing)
    {
        if (action is IAuthenticationsAction authenticationsAction)
        {
            authenticationsAction.AutoLoginOngoing = autoLoginOngoing;
        }
    }
}
