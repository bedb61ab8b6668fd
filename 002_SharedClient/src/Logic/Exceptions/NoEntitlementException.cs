namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The controller granted no entitlement token.
/// </summary>
public class NoEntitlementException() : Exception("No entitlement token was granted.");
