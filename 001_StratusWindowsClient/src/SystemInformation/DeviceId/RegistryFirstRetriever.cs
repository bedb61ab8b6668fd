using Optional;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.SystemInformation.DeviceId;

public class RegistryFirstRetriever : IDeviceIdRetriever
{
    private readonly IDeviceIdRetriever _retriever;
    private readonly IDeviceIdRetriever _retriever2;
    private readonly IDeviceIdRetriever _retriever3;

    public RegistryFirstRetriever()
    {
        // will return id for custom created devices
        _retriever = new RegistryDeviceIdRetriever();

        // will return id from assigned BIOS 
        _retriever2 = new WmicDeviceIdRetriever();

        // will return id for OS install
        _retriever3 = new MachineGuidRetriever();
    }

    /// <summary>
    /// Order sets precedence: the registry entry wins, then the firmware UUID, then the OS
    /// MachineGuid; later retrievers are only called when earlier ones return None.
    /// </summary>
    public Option<string> RetrieveDeviceId()
    {
        return _retriever.RetrieveDeviceId().Else(_retriever2.RetrieveDeviceId).Else(_retriever3.RetrieveDeviceId);
    }
}
