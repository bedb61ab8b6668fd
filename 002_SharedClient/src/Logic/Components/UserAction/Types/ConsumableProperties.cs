namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// What comes with a consumable from its source; the actions made from one source share one
/// instance.
/// </summary>
public class ConsumableProperties
{
    /// <summary>
    /// The source, for the log; null when the source gives none.
    /// </summary>
    public string Source { get; set; }
}
