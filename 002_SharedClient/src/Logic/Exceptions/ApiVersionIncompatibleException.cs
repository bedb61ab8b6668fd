namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The controller or gateway does not accept this client's API version.
/// </summary>
public class ApiVersionIncompatibleException(string message, Exception innerException) : Exception(message, innerException);
