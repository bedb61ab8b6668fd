namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Which certificate has to be fetched again on the next controller pass.
/// </summary>
public enum CertificationForceUpdate
{
    NoUpdate,
    VpnCert,
    NextCaCert
}
