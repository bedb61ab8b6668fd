namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// Signals that the device network left the trusted network and the session can resume.
/// </summary>
public delegate void Resume();
