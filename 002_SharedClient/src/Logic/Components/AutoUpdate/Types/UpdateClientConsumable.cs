/*
 * Wraps an update result as an IConsumable, which UpdateClientHandler unpacks by checking its
 * type.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public class UpdateClientConsumable(UpdateClientResult updateResult) : IConsumable
{
    public UpdateClientResult UpdateResult { get; } = updateResult;
}
