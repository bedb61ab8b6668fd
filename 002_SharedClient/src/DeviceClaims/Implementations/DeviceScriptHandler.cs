using Shared.Client.App.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Runs the device scripts the controller asks for, each with the handler of its extension.
/// </summary>
public class DeviceScriptHandler
{
    private readonly ISettingsManager _settingsManager;
    private readonly List<ScriptExtensionHandler> _scriptExtensionHandlers;

    public DeviceScriptHandler(ISettingsManager settingsManager, List<ScriptExtensionHandler> scriptExtensionHandlers)
    {
        _settingsManager = settingsManager;
        _scriptExtensionHandlers = scriptExtensionHandlers;
    }
}
