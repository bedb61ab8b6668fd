namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The claims token held by the client is missing or was rejected as invalid.
/// </summary>
public class InvalidClaimsTokenException(string message) : Exception(message);
