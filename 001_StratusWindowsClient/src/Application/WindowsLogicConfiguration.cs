/*
 * Carries the objects that one CreateConfiguration call builds, so later steps share the same
 * instances. The null! properties are expected to be filled by the creator. ConfiguratorManager is
 * optional, and neither ProxyApplication nor WindowsApplication sets it.
 */
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Factory;
using Stratus.WindowsClient.Migration;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.Application
{
    public class WindowsLogicConfiguration
    {
        /// <summary>
        /// CheckRequirements reads this retriever to run the device id check.
        /// </summary>
        public IDeviceIdRetriever DeviceIdRetriever { get; set; } = null!;
        public IVersionUpdateLogic VersionUpdateLogic { get; set; } = null!;
        public AppConfiguration AppConfiguration { get; set; } = null!;
        public LogicFactory LogicFactory { get; set; } = null!;
        public IConfiguratorManager? ConfiguratorManager { get; set; }

        public SecureStorage SecureStorage { get; set; } = null!;
    }
}
