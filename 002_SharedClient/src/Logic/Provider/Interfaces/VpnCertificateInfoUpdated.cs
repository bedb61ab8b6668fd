namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Raised whenever the VPN client certificate is set.
/// </summary>
public delegate void VpnCertificateInfoUpdated();
