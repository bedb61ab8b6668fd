namespace Shared.Service.Exceptions;

/// <summary>
/// The selected identity provider needs an on-boarding step that cannot be done here.
/// </summary>
public class OnboardingProviderNotSupportedException : ProviderNotSupportedException
{
    public OnboardingProviderNotSupportedException(string message) : base(message)
    {
    }
}
