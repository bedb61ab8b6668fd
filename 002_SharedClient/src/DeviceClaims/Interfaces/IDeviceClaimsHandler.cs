using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Collects the device claims the controller asks for and holds the token it gives for them.
/// </summary>
public interface IDeviceClaimsHandler
{
    /// <summary>
    /// The token of the last claims update, or null before the first.
    /// </summary>
    string DeviceClaimsToken { get; }

    Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims = null,
        List<DeviceScriptChecksumContract> deviceScriptChecksums = null,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction = null);

    void CleanUp();
}
