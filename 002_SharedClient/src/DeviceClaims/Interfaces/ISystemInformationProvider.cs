using System.Net.NetworkInformation;
using Shared.Client.DeviceClaims.Types;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// What the client knows about the device it runs on.
/// </summary>
public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }

    /// <summary>
    /// The network interfaces that count for trusted network detection.
    /// </summary>
    IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

    /// <summary>
    /// The DNS suffixes of those interfaces.
    /// </summary>
    List<string> GetFilteredDnsSuffixes();

    /// <summary>
    /// Takes the device details a web interface reports about its own device.
    /// </summary>
    void SetWebInformation(string locale, string os, string deviceId, object browser);

    /// <summary>
    /// True when the client is installed to stay connected at all times.
    /// </summary>
    bool IsAlwaysOn();

    string GetClientVersion();
}
