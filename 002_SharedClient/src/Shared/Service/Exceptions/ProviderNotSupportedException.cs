namespace Shared.Service.Exceptions;

/// <summary>
/// The selected identity provider cannot be used here.
/// </summary>
public class ProviderNotSupportedException : Exception
{
    public ProviderNotSupportedException(string message) : base(message)
    {
    }
}
