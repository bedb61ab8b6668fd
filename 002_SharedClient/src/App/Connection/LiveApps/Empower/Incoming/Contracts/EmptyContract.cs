namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A call that carries no values.
/// </summary>
public class EmptyContract
{
}
