using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Collects the device claims of one client: on-demand claims and the results of device scripts.
/// </summary>
public class DeviceClaimsHandler : IDeviceClaimsHandler
{
    protected readonly Logic.Components.Setup.Setup Setup;
    protected readonly AppConfiguration Configuration;
    protected readonly ClientType ClientType;

    public DeviceClaimsHandler(Logic.Components.Setup.Setup setup, AppConfiguration configuration, ClientType clientType)
    {
        Setup = setup;
        Configuration = configuration;
        ClientType = clientType;
    }

    /// <summary>
    /// Raised when the claims should be collected again, for instance because another user
    /// context became available.
    /// </summary>
    public event Action OnDeviceClaimsNeedUpdate;

    public string DeviceClaimsToken { get; protected set; }

    public virtual Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims = null,
        List<DeviceScriptChecksumContract> deviceScriptChecksums = null,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction = null)
    {
        return UpdateDeviceClaimsAsync(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
    }

    public void NotifyOnDeviceClaimsNeedUpdate()
    {
        Log.Debug("Device claims need an update.");
        OnDeviceClaimsNeedUpdate?.Invoke();
    }

    /// <summary>
    /// Forgets the token, so the next login collects the claims anew.
    /// </summary>
    public void CleanUp()
    {
        DeviceClaimsToken = null;
    }

    protected Task UpdateDeviceClaimsAsync(string deviceClaimsToken, List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        throw new NotImplementedException("issue 7");
    }

    /// <summary>
    /// Device scripts may run unless a subclass says otherwise.
    /// </summary>
    protected virtual bool CanRunDeviceScripts()
    {
        return true;
    }
}
