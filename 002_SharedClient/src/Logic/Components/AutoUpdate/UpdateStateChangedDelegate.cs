/*
 * Callback that receives an update result when the update state changes.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

public delegate void UpdateStateChangedDelegate(UpdateClientResult updateResult);
