using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// Base of the UI's JSON-RPC target: holds the status provider that every call reaches.
/// </summary>
public abstract class EmpowerRpcServiceHandshake
{
    protected EmpowerRpcServiceHandshake(StatusProvider statusProvider)
    {
        StatusProvider = statusProvider;
    }

    /// <summary>
    /// Not public, so that the JSON-RPC target offers no call for it.
    /// </summary>
    protected StatusProvider StatusProvider { get; }
}
