using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The driver reported an error.
/// </summary>
public delegate void ErrorDelegate(VpnErrorCode code, string message);
