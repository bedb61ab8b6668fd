namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Raised whenever the controller CA certificate is set.
/// </summary>
public delegate void CaCertificateInfoUpdated();
