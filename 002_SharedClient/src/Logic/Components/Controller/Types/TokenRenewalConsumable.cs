using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Asks the user action logic to renew the claims token interactively; Done is called when the
/// renewal has finished.
/// </summary>
public class TokenRenewalConsumable(Action done) : IConsumable
{
    public Action Done { get; } = done;

    public override string ToString() => "[TokenRenewal]";
}
