namespace Shared.Base.Exceptions;

/// <summary>
/// The other side carried out a request and reported that it failed.
/// </summary>
public class OperationFailedException : Exception
{
    public OperationFailedException(string message) : base(message)
    {
    }
}
