using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.App.Configuration;

/// <summary>
/// What one mode of the program hands to the client logic: its settings and storage, and the
/// platform parts it runs with.
/// </summary>
public class AppConfiguration
{
    public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage)
    {
        SettingsManager = settingsManager;
        SecureStorage = secureStorage;
    }

    public ISettingsManager SettingsManager { get; }

    public ISecureStorage SecureStorage { get; }

    public IShortcutHandler ShortcutHandler { get; set; } = new DummyShortcutHandler();

    public ISystemInformationProvider SystemInformationProvider { get; set; }

    public DefaultOnDemandClaimProvider DemandClaimProvider { get; set; } = new();

    public DeviceScriptHandler DeviceScriptHandler { get; set; }

    /// <summary>
    /// Until a mode sets its own, the client always runs.
    /// </summary>
    public IPlatformTools PlatformTools { get; set; } = new AlwaysRunningPlatformTools();

    /// <summary>
    /// Null in modes that cannot use a security key.
    /// </summary>
    public Fido2Handler Fido2Handler { get; set; }

    /// <summary>
    /// Null in modes that cannot open a browser for the user.
    /// </summary>
    public ExternalAuthenticationHandler ExternalAuthenticationHandler { get; set; }

    /// <summary>
    /// Makes the device claims handler of a setup; a mode replaces it to collect claims its own
    /// way.
    /// </summary>
    public Func<Setup, AppConfiguration, ClientType, DeviceClaimsHandler> CreateDeviceClaimsHandler { get; set; } =
        (setup, configuration, clientType) => new DeviceClaimsHandler(setup, configuration, clientType);
}
