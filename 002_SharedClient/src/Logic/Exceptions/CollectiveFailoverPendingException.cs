namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A switch to another collective was started, so the current operation stops.
/// </summary>
public class CollectiveFailoverPendingException() : Exception("A collective failover is pending.");
