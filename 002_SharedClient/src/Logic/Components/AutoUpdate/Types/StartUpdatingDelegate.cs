/*
 * Attempts to start an update; a false return means failure, with errorMessage set.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public delegate bool StartUpdatingDelegate(out ErrorMessage errorMessage);
