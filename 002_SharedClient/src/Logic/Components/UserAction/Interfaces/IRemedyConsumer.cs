using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Takes what a gateway asks the user to do.
/// </summary>
public interface IRemedyConsumer
{
    Task ConsumeAsync(IConsumable consumable, ConsumableProperties properties);
}
