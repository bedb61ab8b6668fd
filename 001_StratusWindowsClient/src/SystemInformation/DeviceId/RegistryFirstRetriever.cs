using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

public class RegistryFirstRetriever : IDeviceIdRetriever
{
    private readonly IDeviceIdRetriever _registryRetriever;
    private readonly IDeviceIdRetriever _wmicRetriever;
    private readonly IDeviceIdRetriever _machineGuidRetriever;

    public RegistryFirstRetriever()
    {
        // will return id for custom created devices
        _registryRetriever = new RegistryDeviceIdRetriever();

        // will return id from assigned BIOS 
        _wmicRetriever = new WmicDeviceIdRetriever();

        // will return id for OS install
        _machineGuidRetriever = new MachineGuidRetriever();
    }

    /// <summary>
    /// Order sets precedence: the registry entry wins, then the firmware UUID, then the OS
    /// MachineGuid; later retrievers are only called when earlier ones return None.
    /// </summary>
    public Option<string> RetrieveDeviceId()
    {
        return _registryRetriever.RetrieveDeviceId().Else(_wmicRetriever.RetrieveDeviceId).Else(_machineGuidRetriever.RetrieveDeviceId);
    }
}
