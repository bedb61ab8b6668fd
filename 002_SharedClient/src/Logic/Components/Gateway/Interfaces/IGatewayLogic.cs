using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// Keeps the control channel and session with one gateway of a site.
/// </summary>
public interface IGatewayLogic : IDisposable
{
    /// <summary>
    /// Drops the current connection and connects again on the next pass.
    /// </summary>
    void ForceReconnect();

    void Process(Time currentTime);
}
