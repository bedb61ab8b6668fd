using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes the client's side of each UI connection, all on the one status provider.
/// </summary>
public class EmpowerLiveAppFactory
{
    private readonly StatusProvider _statusProvider;
    private readonly bool _isWeb;

    /// <param name="isWeb">True for the web client: the UI may then not call what only a desktop UI may.</param>
    public EmpowerLiveAppFactory(StatusProvider statusProvider, bool isWeb)
    {
        _statusProvider = statusProvider;
        _isWeb = isWeb;
    }

    public EmpowerLiveApp CreateLiveApp()
    {
        return new EmpowerLiveApp(_statusProvider, _isWeb);
    }
}
