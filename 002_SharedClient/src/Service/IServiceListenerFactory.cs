namespace Shared.Client.Service;

/// <summary>
/// Makes a new listener for user interfaces, so a listener can be replaced after it failed.
/// </summary>
public interface IServiceListenerFactory
{
    IServiceListener CreateServiceListener();
}
