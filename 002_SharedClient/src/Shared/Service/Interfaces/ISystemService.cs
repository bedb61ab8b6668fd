namespace Shared.Service.Interfaces;

/// <summary>
/// What a service host runs: started once, stopped by disposing.
/// </summary>
public interface ISystemService : IAsyncDisposable
{
    Task StartService(bool blocking = false);
}
