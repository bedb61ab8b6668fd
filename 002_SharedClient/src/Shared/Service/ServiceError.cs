namespace Shared.Service;

/// <summary>
/// An error a service reports to its configurator, with its kind.
/// </summary>
public class ServiceError<T>
{
    public ServiceError(T errorType, string errorMessage)
    {
        ErrorType = errorType;
        ErrorMessage = errorMessage;
    }

    public T ErrorType { get; }

    public string ErrorMessage { get; }
}
