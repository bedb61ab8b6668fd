namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A user message about a failed connection, as opposed to a rejected request.
/// </summary>
public class IOErrorMessageException(string message) : ErrorMessageException(message);
