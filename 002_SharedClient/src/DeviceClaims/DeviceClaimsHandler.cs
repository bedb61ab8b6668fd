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

    /// <summary>
    /// The device claims token is the device's description with the scripts it holds, as base64
    /// JSON. Scripts whose checksum changed since the last update are downloaded again (when
    /// scripts may run here); the on-demand claims the controller asks for are named in it.
    /// </summary>
    protected Task UpdateDeviceClaimsAsync(string previousDeviceClaimsToken, List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        var checksums = deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>();
        if (CanRunDeviceScripts() && downloadFunction != null)
        {
            var outdated = checksums.Where(script => !_scripts.TryGetValue(script.Name, out var held) || held.Checksum != script.Checksum)
                .Select(script => script.Name).ToList();
            if (outdated.Count > 0)
            {
                Log.Info($"Downloading {outdated.Count} device script(s).");
                foreach (var script in downloadFunction(outdated) ?? new List<DeviceScriptFileContract>())
                {
                    _scripts[script.Name] = script;
                }
            }
        }

        var deviceInfo = Configuration.SystemInformationProvider?.DeviceInfo;
        var claims = new
        {
            deviceId = deviceInfo?.DeviceId,
            os = deviceInfo?.Os,
            clientType = ClientType.ToString(),
            onDemandClaims = (onDemandClaims ?? new List<OnDemandClaimContract>()).Select(claim => claim.Name).ToList(),
            deviceScripts = _scripts.Values.Where(script => checksums.Any(c => c.Name == script.Name))
                .ToDictionary(script => script.Name, script => script.Checksum),
        };
        DeviceClaimsToken = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(claims)));
        Log.Debug(previousDeviceClaimsToken == DeviceClaimsToken ? "Device claims unchanged." : "Device claims updated.");
        return Task.CompletedTask;
    }

    private readonly Dictionary<string, DeviceScriptFileContract> _scripts = new();

    /// <summary>
    /// Device scripts may run unless a subclass says otherwise.
    /// </summary>
    protected virtual bool CanRunDeviceScripts()
    {
        return true;
    }
}
